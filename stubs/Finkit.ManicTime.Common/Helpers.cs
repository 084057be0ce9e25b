// Stand-in for the host's small helpers (the host program is not part of this project).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        private const int Attempts = 3;

        /// <summary>An I/O error is tried again after a short pause; the last one is thrown.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < Attempts)
                {
                    Thread.Sleep(100 * attempt);
                }
            }
        }
    }

    public static class UrlHelper
    {
        /// <summary>The text as an absolute URL with a host, or null when it is not one.</summary>
        public static Uri ExtractUrl(string text)
        {
            return Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? uri : null;
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action)
        {
            ThreadPool.QueueUserWorkItem(_ => action());
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// A thread-safe cache whose entries expire a fixed time after they were last set; past
    /// maxSize entries the least recently used one is dropped.
    /// </summary>
    public class LruCache<TKey, TValue> where TValue : class
    {
        private readonly Dictionary<TKey, (TValue Value, DateTime SetAt, long Used)> _entries = new();
        private readonly int? _maxSize;
        private readonly TimeSpan? _expiryTime;
        private long _clock;

        public LruCache(int? maxSize, TimeSpan? expiryTime = null)
        {
            _maxSize = maxSize;
            _expiryTime = expiryTime;
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (_entries)
                {
                    _entries[key] = (value, DateTime.UtcNow, ++_clock);
                    if (_entries.Count > _maxSize)
                        _entries.Remove(_entries.MinBy(e => e.Value.Used).Key);
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (key == null)
                return null;
            lock (_entries)
            {
                if (!_entries.TryGetValue(key, out var entry) || IsExpired(entry.SetAt))
                    return null;
                _entries[key] = (entry.Value, entry.SetAt, ++_clock);
                return entry.Value;
            }
        }

        public void RemoveExpired()
        {
            lock (_entries)
            {
                foreach (var key in _entries.Where(e => IsExpired(e.Value.SetAt)).Select(e => e.Key).ToArray())
                    _entries.Remove(key);
            }
        }

        private bool IsExpired(DateTime setAt) => DateTime.UtcNow - setAt >= _expiryTime;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        /// <summary>A colour as the host stores it: 0xRRGGBB.</summary>
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class DateTimeOffsetExtensions
    {
        public static string FormatIso8601(this DateTimeOffset time) => time.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Stand-in for the host's protection of stored secrets (Windows data protection, not on this
    /// machine): here a stored secret is its UTF-8 text in base64.
    /// </summary>
    public static class PasswordHelper
    {
        public static string DecryptPassword(string protectedText) =>
            System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(protectedText));
    }
}

namespace Finkit.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        public static readonly Newtonsoft.Json.JsonSerializerSettings Default = new()
        {
            MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore
        };
    }
}
