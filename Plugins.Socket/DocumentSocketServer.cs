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
			Timer? clearUtimedTimer = null;
			if (true)
			{
				TimeSpan? cacheExpirationTime = TimeSpan.FromMinutes(1);
				if (true)
				{
					CleanUntimedCache();

					clearUtimedTimer = new Timer()
					{
						AutoReset = true,
						Interval  = 60_000,
					};
					clearUtimedTimer.Elapsed += OnClearTimerElapsed;
					clearUtimedTimer.Start();
				}
				if (true)
				{
					DocumentCacheById = new LruCache<int?, BrowserMessage>(null, expiryTime:cacheExpirationTime);
					DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, expiryTime:cacheExpirationTime);
				}

				_webSocketServer = new WebSocketServer(System.Net.IPAddress.Loopback, _port, false);
				_webSocketServer.AddWebSocketService<DocumentExtension>("/");
				_webSocketServer.Start();
			}
		}

		public static DocumentInfo? GetDocument(string processName, int? processId)
		{
			var message = GetBrowserMessage(processName, processId);

			if (message != null)
			{
				DocumentInfo? documentInfo = GetDocument(message);
				return documentInfo;
			}

			return null;
		}

		static DocumentInfo? GetDocument(BrowserMessage e)
		{
			// if the document type isn't specified, try to get the document type automatically
			if (e.DocumentType == null)
			{
				return GetDocumentInfo(e);
			}
			string? documentType = e.DocumentType;
			string? documentName = e.DocumentName;
			if (documentName == null)
				documentName = CleanupUrlIfNeeded(e.Document, documentType);

			if (documentName != null)
			{
				string? documentGroup = e.DocumentGroup;
				if (documentGroup == null)
					documentGroup = GetCompanyIfNeeded(documentName, documentType);
				return new DocumentInfo
				{
					DocumentGroupName = documentGroup,
					DocumentName = documentName,
					DocumentType = documentType,
					Title = e.Title
				};
			}

			return null;
		}
		
		private static DocumentInfo? GetDocumentInfo(BrowserMessage e)
		{
			// resolve document type based on a url
			e.Document = e.Url;
			e.DocumentType = "URL";
			return GetDocument(e);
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
		private static void CleanUntimedCache()
		{
			DocumentCacheById?.RemoveExpired();
			DocumentCacheByProcessName?.RemoveExpired();
		}

		private void OnClearTimerElapsed(Object? source, ElapsedEventArgs e)
		{
			CleanUntimedCache();
		}
	}
}
