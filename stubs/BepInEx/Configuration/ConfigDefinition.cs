// Stand-in for BepInEx's ConfigDefinition: the section and key of a setting.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // A null section becomes empty here, while BepInEx throws on it and on names that hold
            // '=' or brackets.
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("A setting needs a key.", nameof(key));
            Section = section ?? "";
            Key = key;
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public override string ToString() => Section + "." + Key;
    }
}
