// Stands in for the mod loader's bound setting: one typed value of a settings file, which saves
// the file when it is set.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    /// <summary>
    /// What the file needs of an entry whatever its type: where it goes and its value as text.
    /// </summary>
    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        string Description { get; }
        string DefaultText { get; }
        string Text { get; }
        void SetText(string text);
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        private readonly ConfigFile _file;
        private readonly string _section, _key, _description;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file;
            _section = section;
            _key = key;
            _description = description;
            _default = _value = defaultValue;
        }

        /// <summary>
        /// Setting it saves the file.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Save();
            }
        }

        string IConfigEntry.Section => _section;
        string IConfigEntry.Key => _key;
        string IConfigEntry.Description => _description;
        string IConfigEntry.DefaultText => ToText(_default);
        string IConfigEntry.Text => ToText(_value);

        /// <summary>
        /// Takes a value as the file writes it (invariant culture; true/false for a bool).
        /// </summary>
        void IConfigEntry.SetText(string text)
        {
            _value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        private static string ToText(T v)
        {
            if (v is bool b)
                return b ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }
}
