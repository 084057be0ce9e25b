/*
 * Receives each WebSocket text message sent to the local server, deserializes it as a
 * BrowserMessage, and stores it in one of the static caches on DocumentSocketServer, where the
 * lookup methods read it.
 */
using System;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.IO;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using Finkit.ManicTime.Shared.Logging;
using System.Collections.Concurrent;

namespace Plugins.Socket
{
	public class DocumentExtension : WebSocketBehavior
	{
		public DocumentExtension()
		{
#pragma warning disable CS0612 // 'WebSocketSharp.Server.WebSocketBehavior.IgnoreExtensions' is obsolete
			IgnoreExtensions = true;
#pragma warning restore CS0612 // 'WebSocketSharp.Server.WebSocketBehavior.IgnoreExtensions' is obsolete
		}

		/// <summary>
		/// Updates the cache, that websocket server holds about open applications
		/// </summary>
		protected override void OnMessage(MessageEventArgs e)
		{
			var message = JsonConvert.DeserializeObject<BrowserMessage?>(e.Data);
			// A message with a process id is keyed by that id; otherwise it is keyed by lowercased
			// process name. A later message for the same key replaces the earlier one.
			if (message.ProcessId != null)
				DocumentSocketServer.DocumentCacheById[message.ProcessId] = message;
			else
				DocumentSocketServer.DocumentCacheByProcessName[message.ProcessName.ToLower()] = message;
		}

		protected override void OnOpen()
		{
		}

		protected override void OnClose(CloseEventArgs e)
		{
		}

		protected override void OnError(WebSocketSharp.ErrorEventArgs e)
		{
		}
	}
}
