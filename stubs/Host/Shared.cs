// Stand-in for the host application's shared types (settings, logging, plugin loading, document
// tracking and helpers): only the members the plugins call, with plain working behaviour.
using System.ComponentModel;
using System.Diagnostics;
using Finkit.ManicTime.Shared.AppSettings;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public string AssemblyDir { get; set; }
        public string ContentDir { get; set; }
        public string Spec { get; set; }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Trace.TraceError(exception.ToString());

        public static void WriteInfo(string format, params object[] args) =>
            Trace.TraceInformation(format, args);
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string name);
    }

    /// <summary>
    /// Settings by name; a value given as text is converted to the type asked for.
    /// </summary>
    public class GlobalAppSettings : IGlobalAppSettingsSnapshot
    {
        public const string DataDirName = "DataDir";
        private readonly Dictionary<string, object> _values;
        private event Action<IGlobalAppSettingsSnapshot> Changed;

        public GlobalAppSettings(Dictionary<string, object> values) => _values = values;

        public T Get<T>(string name)
        {
            if (!_values.TryGetValue(name, out var value) || value == null) return default;
            if (value is T typed) return typed;
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value.ToString());
        }

        public IGlobalAppSettingsSnapshot GetSnapshot() => new GlobalAppSettings(new Dictionary<string, object>(_values));

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> handler)
        {
            Changed += handler;
            return new Unsubscriber(() => Changed -= handler);
        }

        public void Set(string name, object value)
        {
            _values[name] = value;
            Changed?.Invoke(GetSnapshot());
        }

        private sealed class Unsubscriber(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }

    public static class GlobalAppSettingsExtensions
    {
        public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>(GlobalAppSettings.DataDirName);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>
    /// How far after midnight a day starts.
    /// </summary>
    public readonly record struct DayStartShift(TimeSpan Value)
    {
        public static explicit operator TimeSpan(DayStartShift shift) => shift.Value;
        public static implicit operator DayStartShift(TimeSpan value) => new(value);
    }

    public static class DayStartShiftAppSettingsExtensions
    {
        public const string SettingName = "DayStartShift";

        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<TimeSpan>(SettingName);

        /// <summary>
        /// The time in the shifted day's own clock: the shifted start of a day gives its midnight.
        /// </summary>
        public static DateTime GetShiftedTime(DateTime time, TimeSpan dayStartShift) => time - dayStartShift;

        /// <summary>
        /// The start of a day number, the shift included.
        /// </summary>
        public static DateTime AsStartDateTime(this int dayNumber, DayStartShift shift) =>
            new DateTime(dayNumber * TimeSpan.TicksPerDay) + shift.Value;

        /// <summary>
        /// The date of the shifted day that the time falls in.
        /// </summary>
        public static DateTime AsStartDate(this DateTime time, DayStartShift shift) => (time - shift.Value).Date;
    }

    public static class DateTimeHelper
    {
        public static DateTime FromUnshiftedDateTime(DateTime time) =>
            DayStartShiftAppSettingsExtensions.GetShiftedTime(time, CurrentShift);

        /// <summary>
        /// The shift the host applies, set from its settings.
        /// </summary>
        public static TimeSpan CurrentShift { get; set; }
    }

    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int dayNumber, TimeSpan shift) => dayNumber.AsStartDateTime(shift);
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    public static class DayNumberExtensions
    {
        public static int ToDayNumber(this DateTime time) => (int)(time.Date.Ticks / TimeSpan.TicksPerDay);
    }
}

namespace Finkit.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        public static readonly Newtonsoft.Json.JsonSerializerSettings Default = new();
    }
}

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// Keeps at most a number of entries, each for a time; the least recently used goes first.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int _capacity;
        private readonly TimeSpan _lifetime;
        private readonly LinkedList<(TKey Key, TValue Value, DateTime Added)> _order = new();
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Added)>> _nodes = new();

        public LruCache(int capacity, TimeSpan lifetime)
        {
            _capacity = capacity;
            _lifetime = lifetime;
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (_order)
            {
                if (!_nodes.TryGetValue(key, out var node)) return default;
                _order.Remove(node);
                if (node.Value.Added + _lifetime < DateTime.UtcNow)
                {
                    _nodes.Remove(key);
                    return default;
                }
                _order.AddFirst(node);
                return node.Value.Value;
            }
        }

        public void Add(TKey key, TValue value)
        {
            lock (_order)
            {
                if (_nodes.Remove(key, out var old)) _order.Remove(old);
                _nodes[key] = _order.AddFirst((key, value, DateTime.UtcNow));
                if (_order.Count <= _capacity) return;
                _nodes.Remove(_order.Last!.Value.Key);
                _order.RemoveLast();
            }
        }
    }

    public static class TupleExtensions
    {
        /// <summary>
        /// True when every item of the tuple is null.
        /// </summary>
        public static bool IsNull<T1, T2, T3>(this (T1, T2, T3) tuple) =>
            tuple.Item1 == null && tuple.Item2 == null && tuple.Item3 == null;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action, int attempts = 3)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (System.IO.IOException) when (attempt < attempts)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte r, byte g, byte b) => unchecked((int)0xFF000000) | r << 16 | g << 8 | b;

        /// <summary>
        /// "#rrggbb" as an RGB value.
        /// </summary>
        public static int ToRgb(this string color) => Convert.ToInt32(color.TrimStart('#'), 16) & 0xFFFFFF;

        /// <summary>
        /// "#rrggbb" as an opaque ARGB value.
        /// </summary>
        public static int ToArgb(this string color) => unchecked((int)0xFF000000) | color.ToRgb();
    }

    public static class RandomColorGenerator
    {
        /// <summary>
        /// The same name always gives the same colour.
        /// </summary>
        public static int GetRandomColor(string name)
        {
            var random = new Random(name.Aggregate(17, (hash, c) => unchecked(hash * 31 + c)));
            return ColorHelper.RgbValuesToColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
        }
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items) action(item);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o");
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public enum DocumentCacheOption
    {
        NoCaching,
        UseMetaDataChecker
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public string WindowTitle { get; set; }
        public int? ProcessId { get; set; }
        public nint WindowHandle { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
    }

    /// <summary>
    /// A document remembered for an application window; with the metadata checker it holds only
    /// while the window keeps the title and process it had.
    /// </summary>
    public class DocumentCache
    {
        private readonly ApplicationInfo _application;
        private readonly DocumentCacheOption _cacheOption;

        public DocumentCache(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption cacheOption)
        {
            _application = applicationInfo;
            Document = documentInfo;
            _cacheOption = cacheOption;
        }

        public DocumentInfo Document { get; }

        public bool IsUpToDate() => _cacheOption != DocumentCacheOption.NoCaching;

        public bool IsMatch(ApplicationInfo applicationInfo) =>
            applicationInfo.ProcessName == _application.ProcessName && applicationInfo.WindowTitle == _application.WindowTitle;
    }
}
