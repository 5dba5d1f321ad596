// Stand-in for the host platform: text, units, features, collections and CSV writing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Melmedex.Core.Locale
{
    public static class Message
    {
        /// <summary>Formats with the invariant culture; text without arguments comes back as it is.</summary>
        public static string Format(string text, params object[] args) =>
            args == null || args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
    }

    public static class StringLocaleExtensions
    {
        public static string Format(this string text, params object[] args) => Message.Format(text, args);

        /// <summary>No translations are shipped, so the text is its own translation in every context.</summary>
        public static string FormatWithContext(this string text, string context) => text;
    }
}

namespace Melmedex.Core.ProgressMonitoring
{
    public class NullProgressMonitor
    {
    }
}

namespace Melmedex.Core.Units
{
    public class Quantity
    {
        public Quantity(double value, string unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; }

        public string Unit { get; }

        public double? ConvertToUserUnit(string quantityName) => UnitsManager.ConvertToUserUnit(Value, Unit, quantityName);
    }

    public static class UnitsManager
    {
        /// <summary>Per quantity, the factor that takes each unit to the first unit listed.</summary>
        private static readonly Dictionary<string, Dictionary<string, double>> Factors = new Dictionary<string, Dictionary<string, double>>
        {
            ["Length"] = new Dictionary<string, double> { ["m"] = 1, ["cm"] = 0.01, ["mm"] = 0.001, ["in"] = 0.0254, ["ft"] = 0.3048 },
            ["Time"] = new Dictionary<string, double> { ["s"] = 1, ["ms"] = 0.001, ["min"] = 60, ["h"] = 3600 },
            ["Angle"] = new Dictionary<string, double> { ["rad"] = 1, ["degree"] = Math.PI / 180 },
            ["Pressure"] = new Dictionary<string, double> { ["Pa"] = 1, ["kPa"] = 1e3, ["MPa"] = 1e6, ["bar"] = 1e5 },
            ["Velocity"] = new Dictionary<string, double> { ["m s^-1"] = 1, ["mm s^-1"] = 0.001, ["km h^-1"] = 1 / 3.6 },
        };

        private static readonly Dictionary<string, string> UserUnits = Factors.ToDictionary(f => f.Key, f => f.Value.Keys.First());

        /// <summary>Sets the unit the user sees for a quantity (a preference of the host).</summary>
        public static void SetUserUnitForQuantity(string quantityName, string unit) => UserUnits[quantityName] = unit;

        public static string GetUserUnitForQuantity(string quantityName) =>
            quantityName != null && UserUnits.TryGetValue(quantityName, out var unit) ? unit : null;

        /// <summary>An unknown quantity or unit gives the value unchanged.</summary>
        public static double? ConvertToUserUnit(double value, string unit, string quantityName)
        {
            if (quantityName == null || !Factors.TryGetValue(quantityName, out var factors) ||
                unit == null || !factors.TryGetValue(unit, out var from) ||
                !factors.TryGetValue(UserUnits[quantityName], out var to))
            {
                return value;
            }

            return value * from / to;
        }
    }
}

namespace Melmedex.Utilities
{
    public static class Singleton<T> where T : class, new()
    {
        public static T Instance { get; } = new T();
    }

    public class FeatureState
    {
        public bool IsEnabled { get; set; }
    }

    /// <summary>A feature is off until the host turns it on.</summary>
    public class Features
    {
        private readonly Dictionary<string, FeatureState> _states = new Dictionary<string, FeatureState>();

        public static Features Current { get; } = new Features();

        public FeatureState GetFeatureState(string name)
        {
            if (!_states.TryGetValue(name, out var state))
            {
                _states[name] = state = new FeatureState();
            }

            return state;
        }
    }

    public class Optional<T>
    {
        private readonly T _value;

        public Optional()
        {
        }

        public Optional(T value)
        {
            _value = value;
            HasValue = true;
        }

        public bool HasValue { get; }

        public T Value => HasValue ? _value : throw new InvalidOperationException("The optional holds no value.");
    }
}

namespace Melmedex.Utilities.Collections
{
    public class ReadOnlyDictionary<TKey, TValue>
    {
        private readonly IDictionary<TKey, TValue> _items;

        public ReadOnlyDictionary(IDictionary<TKey, TValue> items)
        {
            _items = new Dictionary<TKey, TValue>(items);
        }

        public TValue this[TKey key] => _items[key];

        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
    }
}

namespace Melmedex.Utilities.FormatWriter
{
    public class LineFields
    {
        private readonly List<string> _fields;

        public LineFields(int capacity)
        {
            _fields = new List<string>(capacity);
        }

        internal IReadOnlyList<string> Fields => _fields;

        public void Add(object field) => _fields.Add(Convert.ToString(field, CultureInfo.InvariantCulture) ?? string.Empty);

        public void AddRange(IEnumerable<string> fields)
        {
            foreach (var field in fields)
            {
                Add(field);
            }
        }
    }

    public class CsvWriter : IDisposable
    {
        private readonly StreamWriter _writer;

        public CsvWriter(string path, bool append)
        {
            _writer = new StreamWriter(path, append);
        }

        public void WriteLineFields(LineFields fields) => WriteLine(string.Join(",", fields.Fields.Select(Quote)));

        public void WriteLine(string line) => _writer.WriteLine(line);

        public void Dispose() => _writer.Dispose();

        private static string Quote(string field) =>
            field.IndexOfAny(new[] { ',', '"' }) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
    }
}

namespace Melmedex.Study.Common.ExtensionMethod
{
    public static class EnumerableExtensions
    {
        public static bool IsEmpty<T>(this IEnumerable<T> items) => !items.Any();
    }
}

namespace Ans.ComponentSystem.Interop
{
    /// <summary>A list handed to native code; the component is the list itself.</summary>
    public class ListCpp<T> : List<T>
    {
        public object Component => this;
    }
}
