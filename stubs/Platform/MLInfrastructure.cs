// Stand-in for the platform's PrisaDex.MLInfrastructure library: units, maths and formatting
// helpers, attributes, enums, service interfaces and small services that the module calls.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using FluentValidation;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.MLInfrastructure
{
    [AttributeUsage(AttributeTargets.All)]
    public class ScriptableAttribute : Attribute
    {
    }

    /// <summary>
    /// A temperature with nullable value and units; parses text such as "290 K" or "15°C".
    /// </summary>
    [TypeConverter(typeof(TemperatureConverter))]
    public class Temperature
    {
        public Temperature(double? value, TemperatureUnits units)
        {
            Value = value;
            Units = units;
        }

        public double? Value { get; }

        public TemperatureUnits Units { get; }

        public static Temperature Kelvin(double? value) => new(value, TemperatureUnits.Kelvin);

        public static Temperature Celsius(double? value) => new(value, TemperatureUnits.Centigrade);

        public static Temperature Create(double? value, TemperatureUnits units) => new(value, units);

        public Temperature ConvertTo(TemperatureUnits units)
        {
            double? kelvin = Units switch
            {
                TemperatureUnits.Centigrade => Value + 273.15,
                TemperatureUnits.Fahrenheit => (Value - 32) * 5 / 9 + 273.15,
                _ => Value
            };
            double? converted = units switch
            {
                TemperatureUnits.Centigrade => kelvin - 273.15,
                TemperatureUnits.Fahrenheit => (kelvin - 273.15) * 9 / 5 + 32,
                _ => kelvin
            };
            return new Temperature(converted, units);
        }

        public static Temperature Parse(string text, TemperatureUnits defaultUnits)
        {
            (double value, string symbol) = Quantity.Parse(text);
            return new Temperature(value, symbol == string.Empty ? defaultUnits : Quantity.UnitsFor<TemperatureUnits>(symbol));
        }

        public override bool Equals(object? obj) => obj is Temperature other && other.Units == Units && Nullable.Equals(other.Value, Value);

        public override int GetHashCode() => HashCode.Combine(Value, Units);

        public override string ToString() => Quantity.Format(Value, Units);
    }

    /// <summary>
    /// A magnetic field with nullable value and units; parses text such as "1.5 T" or "200G".
    /// </summary>
    [TypeConverter(typeof(FieldConverter))]
    public class Field
    {
        public Field(double? value, FieldUnits units)
        {
            Value = value;
            Units = units;
        }

        public double? Value { get; }

        public FieldUnits Units { get; }

        public static Field Tesla(double? value) => new(value, FieldUnits.Tesla);

        public Field ConvertTo(FieldUnits units) => new(Value * PerTesla(units) / PerTesla(Units), units);

        public static Field Parse(string text)
        {
            (double value, string symbol) = Quantity.Parse(text);
            return new Field(value, symbol == string.Empty ? FieldUnits.Tesla : Quantity.UnitsFor<FieldUnits>(symbol));
        }

        public override string ToString() => Quantity.Format(Value, Units);

        private static double PerTesla(FieldUnits units) => units == FieldUnits.Tesla ? 1.0 : 10000.0;
    }

    public class TemperatureConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);

        public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
            Temperature.Parse((string)value, TemperatureUnits.Kelvin);
    }

    public class FieldConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);

        public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
            Field.Parse((string)value);
    }

    internal static class Quantity
    {
        public static (double value, string symbol) Parse(string text)
        {
            string trimmed = text.Trim();
            int end = trimmed.Length;
            while (end > 0 && (char.IsLetter(trimmed[end - 1]) || trimmed[end - 1] == '°'))
            {
                end--;
            }

            double value = double.Parse(trimmed[..end], NumberStyles.Float, CultureInfo.InvariantCulture);
            return (value, trimmed[end..].TrimStart('°'));
        }

        public static T UnitsFor<T>(string symbol) where T : struct, Enum
        {
            foreach (T units in Enum.GetValues<T>())
            {
                if (units.GetDescription().TrimStart('°').Equals(symbol, StringComparison.OrdinalIgnoreCase))
                {
                    return units;
                }
            }

            throw new FormatException($"Unknown units: {symbol}");
        }

        public static string Format(double? value, Enum units) =>
            value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) + " " + units.GetDescription() : "--";
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The [Description] text of an enum value, or its name where it has none.
        /// </summary>
        public static string GetDescription(this Enum value) =>
            value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
    }

    public static class MathHelper
    {
        private const double Tolerance = 1e-9;

        public static bool AreEqual(double first, double second) => Math.Abs(first - second) <= Tolerance;

        public static bool AreEqual(double? first, double? second) =>
            first.HasValue && second.HasValue ? AreEqual(first.Value, second.Value) : first.HasValue == second.HasValue;

        /// <summary>
        /// Equal when the values agree to the given number of decimal places.
        /// </summary>
        public static bool AreEqual(double first, double second, int decimals) =>
            Math.Abs(first - second) < 0.5 * Math.Pow(10, -decimals);

        public static bool LessThanOrEqual(double first, double second) => first < second || AreEqual(first, second);
    }

    /// <summary>
    /// Engineering notation: a mantissa from 1 to 999 and an exponent that is a multiple of three.
    /// </summary>
    public static class EngineeringNotationWithUnitPrefix
    {
        [Flags]
        public enum OptionFlags
        {
            None = 0,
            UseShortUnitPrefixes = 1
        }

        private static readonly Dictionary<int, (string Short, string Long)> Prefixes = new()
        {
            { -12, ("p", "pico") }, { -9, ("n", "nano") }, { -6, ("µ", "micro") }, { -3, ("m", "milli") }, { 0, ("", "") },
            { 3, ("k", "kilo") }, { 6, ("M", "mega") }, { 9, ("G", "giga") }, { 12, ("T", "tera") }
        };

        /// <summary>
        /// For example 0.00123 with 3 digits gives "1.23E-3".
        /// </summary>
        public static string ToEngineeringNotationWithNoUnitPrefix(double value, int significantDigits)
        {
            (string mantissa, int exponent) = Split(value, significantDigits);
            return exponent == 0 ? mantissa : $"{mantissa}E{exponent}";
        }

        /// <summary>
        /// For example 0.00123 with 3 digits gives "1.23m" with short prefixes and "1.23milli" without.
        /// </summary>
        public static string ToEngineeringNotationWithUnitPrefix(this double value, int significantDigits, string units = "",
            OptionFlags options = OptionFlags.None)
        {
            (string mantissa, int exponent) = Split(value, significantDigits);
            if (!Prefixes.TryGetValue(exponent, out var prefix))
            {
                return $"{mantissa}E{exponent}{units}";
            }

            return mantissa + (options.HasFlag(OptionFlags.UseShortUnitPrefixes) ? prefix.Short : prefix.Long) + units;
        }

        private static (string mantissa, int exponent) Split(double value, int significantDigits)
        {
            significantDigits = Math.Max(1, significantDigits);
            if (value == 0 || double.IsNaN(value) || double.IsInfinity(value))
            {
                return (value.ToString(CultureInfo.InvariantCulture), 0);
            }

            int magnitude = (int)Math.Floor(Math.Log10(Math.Abs(value)));
            double rounded = Math.Round(value / Math.Pow(10, magnitude), significantDigits - 1) * Math.Pow(10, magnitude);
            magnitude = (int)Math.Floor(Math.Log10(Math.Abs(rounded)));
            int exponent = (int)Math.Floor(magnitude / 3.0) * 3;
            int decimals = Math.Max(0, significantDigits - 1 - (magnitude - exponent));
            return ((rounded / Math.Pow(10, exponent)).ToString("F" + decimals, CultureInfo.InvariantCulture), exponent);
        }
    }

    public static class Utilities
    {
        /// <summary>
        /// Subscribes the handler without keeping its target alive; once the target is collected the
        /// subscription removes itself on the next change.
        /// </summary>
        public static void AddWeakPropertyChangedHandler(this INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            if (handler.Target == null)
            {
                source.PropertyChanged += handler;
                return;
            }

            WeakReference target = new(handler.Target);
            MethodInfo method = handler.Method;
            PropertyChangedEventHandler? forwarder = null;
            forwarder = (sender, e) =>
            {
                object? alive = target.Target;
                if (alive == null)
                {
                    source.PropertyChanged -= forwarder;
                    return;
                }

                ((PropertyChangedEventHandler)Delegate.CreateDelegate(typeof(PropertyChangedEventHandler), alive, method))(sender, e);
            };
            source.PropertyChanged += forwarder;
        }
    }

    public abstract class FluentValidator<T> : AbstractValidator<T>
    {
    }
}

namespace PrisaDex.MLInfrastructure.Enums
{
    public enum TemperatureUnits
    {
        [Description("K")] Kelvin,
        [Description("°C")] Centigrade,
        [Description("°F")] Fahrenheit
    }

    public enum FieldUnits
    {
        [Description("T")] Tesla,
        [Description("G")] Gauss,
        [Description("Oe")] Oersted
    }

    public static class FieldUnitsExtensions
    {
        public static Field CreateField(this FieldUnits units, double? value) => new(value, units);
    }

    public enum Category
    {
        Debug,
        Exception,
        Info,
        Warning
    }

    public enum Priority
    {
        None,
        Low,
        Medium,
        High
    }
}

namespace PrisaDex.MLInfrastructure.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public class ScriptableRoleAttribute : Attribute
    {
    }
}

namespace PrisaDex.MLInfrastructure.Exceptions
{
    public class OperationFailedException : Exception
    {
        public OperationFailedException(string message) : base(message)
        {
        }
    }

    public class InstrumentCommunicationException : Exception
    {
        public InstrumentCommunicationException(string message, Exception? innerException = null) : base(message, innerException)
        {
        }
    }
}

namespace PrisaDex.MLInfrastructure.Types
{
    public static class CancellationTokenSourceExtensions
    {
        /// <summary>
        /// Cancels unless the source is null or already disposed.
        /// </summary>
        public static void SafeCancel(this CancellationTokenSource? source)
        {
            try
            {
                source?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public static void SafeDispose(this CancellationTokenSource? source) => source?.Dispose();
    }
}

namespace PrisaDex.MLInfrastructure.Interfaces
{
    public interface ILoggerFacade
    {
        void Log(string message, Category category = Category.Debug, Priority priority = Priority.None);
    }

    public interface ITimer
    {
        TimeSpan Interval { get; set; }

        bool IsEnabled { get; }

        event EventHandler Tick;

        void Start();

        void Stop();
    }

    public interface IStopwatch
    {
        long ElapsedMilliseconds { get; }

        void Reset();

        void Restart();
    }
}
