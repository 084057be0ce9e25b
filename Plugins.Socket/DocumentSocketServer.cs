/*
 * Runs a loopback WebSocket server whose DocumentExtension handlers fill two static caches of
 * browser messages, one keyed by process id and one by process name. Lookups try the id cache
 * first and fall back to the name cache. The message found is then turned into a DocumentInfo or a
 * private flag. A timer drops expired entries every minute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Helpers;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.Timers;
using Finkit.ManicTime.Shared.Logging;
using System.Collections.Concurrent;

namespace Plugins.Socket
{
	public partial class DocumentSocketServer
	{
		public static LruCache<int?, BrowserMessage>? DocumentCacheById { get; private set; }
		public static LruCache<string, BrowserMessage>? DocumentCacheByProcessName { get; private set; }
		/// <summary>
		/// Lowercase process names whose lookups share one name-cache key, so a message stored as
		/// "chrome-unified" serves all four browsers.
		/// </summary>
		static public Dictionary<string, string> _mapProcessNames = new Dictionary<string, String>
		{
			{ "chrome", "chrome-unified" },
			{ "msedge", "chrome-unified" },
			{ "opera", "chrome-unified" },
			{ "brave", "chrome-unified" },
		};
		private int _port = 29290;
		private WebSocketServer? _webSocketServer;

		/// <summary>
		/// Initializes websocket server for receiving user data
		/// </summary>
		public DocumentSocketServer()
		{
			TimeSpan? cacheExpirationTime = TimeSpan.FromMinutes(1);
			CleanExpiredCache();

			// Fires every 60,000 ms, one minute, matching the cache expiry time.
			var clearTimer = new Timer()
			{
				AutoReset = true,
				Interval  = 60_000,
			};
			clearTimer.Elapsed += OnClearTimerElapsed;
			clearTimer.Start();

			// The caches are static, so every constructed instance replaces the caches that all
			// callers read.
			DocumentCacheById = new LruCache<int?, BrowserMessage>(null, expiryTime:cacheExpirationTime);
			DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, expiryTime:cacheExpirationTime);

			// Binds only to the loopback address on port 29290, without TLS; every path "/"
			// connection gets its own DocumentExtension.
			_webSocketServer = new WebSocketServer(System.Net.IPAddress.Loopback, _port, false);
			_webSocketServer.AddWebSocketService<DocumentExtension>("/");
			_webSocketServer.Start();
		}

		public static DocumentInfo? GetDocument(string processName, int? processId)
		{
			var message = GetBrowserMessage(processName, processId);

			if (message != null)
			{
				return GetDocument(message);
			}

			return null;
		}

		/// <summary>
		/// Fills in what the message leaves out: the name from Document, and the group from that
		/// name and the type.
		/// </summary>
		static DocumentInfo? GetDocument(BrowserMessage message)
		{
			// if the document type isn't specified, try to get the document type automatically
			if (message.DocumentType == null)
			{
				// GetDocumentInfo sets the type to "URL" and calls back here, so this branch is
				// taken at most once per call.
				return GetDocumentInfo(message);
			}
			string? documentType = message.DocumentType;
			string? documentName = message.DocumentName;
			// A URL that ExtractUrl cannot parse leaves the name null, and the method returns
			// null.
			if (documentName == null)
				documentName = CleanupUrlIfNeeded(message.Document, documentType);

			if (documentName != null)
			{
				string? documentGroup = message.DocumentGroup;
				if (documentGroup == null)
					documentGroup = GetCompanyIfNeeded(documentName, documentType);
				return new DocumentInfo
				{
					DocumentGroupName = documentGroup,
					DocumentName = documentName,
					DocumentType = documentType,
					Title = message.Title
				};
			}

			return null;
		}
		
		private static DocumentInfo? GetDocumentInfo(BrowserMessage message)
		{
			// resolve document type based on a url
			message.Document = message.Url;
			message.DocumentType = "URL";
			return GetDocument(message);
		}

		private static string? CleanupUrlIfNeeded(string? url, string docType)
		{
			if (docType == "URL")
			{
				var cleanUrl = UrlHelper.ExtractUrl(url);
				if (cleanUrl == null)
					return null;
				return cleanUrl.ToString();
			}

			return url;
		}

		private static string? GetCompanyIfNeeded(string url, string docType)
		{
			if (docType == "URL")
			{
				var cleanUrl = UrlHelper.ExtractUrl(url);
				if (cleanUrl == null)
					return null;
				return cleanUrl.Host;
			}
			if (docType == "File")
			{
				return Path.GetFileName(url);
			}
			return url;
		}

		public static bool IsPrivate(string processName, int? processId)
		{
			BrowserMessage? message = GetBrowserMessage(processName, processId);

			if (message != null)
			{
				// A message that does not set IsPrivate counts as not private.
				return message.IsPrivate ?? false;
			}

			return false;
		}

		static BrowserMessage? GetBrowserMessage(string processName, int? processId)
		{
#pragma warning disable CS8604 // Possible null reference argument.
			var message = DocumentCacheById.GetValueOrDefault(processId);

			if (message == null)
			{
				// For example, "MSEdge" lowercases to "msedge", which maps to "chrome-unified"; an
				// unmapped name such as "Firefox" is looked up as "firefox".
				var processNameKey = _mapProcessNames.GetValueOrDefault(processName.ToLower())?.ToLower();
				if (processNameKey == null)
				    processNameKey = processName.ToLower();
                
				message = DocumentCacheByProcessName.GetValueOrDefault(processNameKey);
			}
#pragma warning restore CS8604 // Possible null reference argument.

			return message;
		}

		/// <summary>
		/// Drops expired entries; the first call comes before the caches exist.
		/// </summary>
		private static void CleanExpiredCache()
		{
			DocumentCacheById?.RemoveExpired();
			DocumentCacheByProcessName?.RemoveExpired();
		}

		private void OnClearTimerElapsed(Object? source, ElapsedEventArgs e)
		{
			CleanExpiredCache();
		}
	}
}
