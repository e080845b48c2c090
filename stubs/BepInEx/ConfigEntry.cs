// Stand-in for BepInEx 5's configuration entries (BepInEx.Configuration): setting keys and
// descriptions, acceptable-value ranges, the typed entries a ConfigFile hands out, and the
// text form of setting values (invariant culture).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        // Characters that would break the "[Section]" / "Key = Value" file lines.
        private static readonly char[] InvalidChars = { '=', '\n', '\r', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            Section = Check(section, nameof(section));
            Key = Check(key, nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        private static string Check(string text, string name)
        {
            string trimmed = text?.Trim();
            if (string.IsNullOrEmpty(trimmed) || trimmed.IndexOfAny(InvalidChars) >= 0 || trimmed[0] == '#')
            {
                throw new ArgumentException($"'{text}' is not a valid config {name}.", name);
            }

            return trimmed;
        }

        internal static bool TryCreate(string section, string key, out ConfigDefinition definition)
        {
            try
            {
                definition = new ConfigDefinition(section, key);
                return true;
            }
            catch (ArgumentException)
            {
                definition = null;
                return false;
            }
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        // The "# ..." comment line written above the setting.
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null || maxValue == null)
            {
                throw new ArgumentNullException(minValue == null ? nameof(minValue) : nameof(maxValue));
            }

            if (minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("minValue must not be greater than maxValue.", nameof(minValue));
            }

            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }

            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ValueText.ToText(MinValue)} to {ValueText.ToText(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;

            if (Description.AcceptableValues != null && Description.AcceptableValues.ValueType != settingType)
            {
                throw new ArgumentException($"The acceptable values of {definition} are for {Description.AcceptableValues.ValueType.Name}, "
                    + $"not for the setting's type {settingType.Name}.", nameof(configDescription));
            }
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ValueText.ToText(BoxedValue);

        // Text that does not parse as the setting's type is logged and ignored.
        public void SetSerializedValue(string value)
        {
            if (ValueText.TryParse(value, SettingType, out object parsed))
            {
                BoxedValue = parsed;
            }
            else
            {
                ValueText.WarnUnparsable(Definition, value, SettingType);
            }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription configDescription, T initialValue)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(initialValue);
        }

        // Raised after the value changed, with this entry as sender.
        public event EventHandler SettingChanged;

        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value))
                {
                    return;
                }

                typedValue = value;
                ConfigFile.SaveAfterChange();
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.RaiseSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    // Setting values as file text: strings as-is, bools lower case, floats round-trip, enums by
    // name, other primitives through Convert; all with the invariant culture.
    internal static class ValueText
    {
        public static bool IsSupported(Type type) =>
            type == typeof(string) || type.IsEnum || typeof(IConvertible).IsAssignableFrom(type);

        public static string ToText(object value)
        {
            switch (value)
            {
                case null:
                    return string.Empty;
                case string s:
                    return s;
                case bool b:
                    return b ? "true" : "false";
                case float f:
                    return f.ToString("R", CultureInfo.InvariantCulture);
                case double d:
                    return d.ToString("R", CultureInfo.InvariantCulture);
                case Enum e:
                    return e.ToString();
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (text == null)
            {
                return false;
            }

            try
            {
                if (type == typeof(string))
                {
                    value = text;
                }
                else if (type.IsEnum)
                {
                    value = Enum.Parse(type, text.Trim(), true);
                }
                else if (type == typeof(bool))
                {
                    value = bool.Parse(text.Trim());
                }
                else
                {
                    value = Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
                }

                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException
                || e is InvalidCastException)
            {
                return false;
            }
        }

        public static void WarnUnparsable(ConfigDefinition definition, string text, Type type)
        {
            ConfigFile.Log.LogWarning($"Value '{text}' of setting {definition} is not a valid {type.Name}; it is ignored.");
        }
    }
}
