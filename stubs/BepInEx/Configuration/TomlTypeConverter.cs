// Stand-in for BepInEx's TomlTypeConverter: how setting values are written in the .cfg and read
// back (bool, numbers, string, enums, Color, KeyboardShortcut).
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>
        /// There is no AddConverter here, so types that BepInEx would accept through an added
        /// converter are refused.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || EsNumero(type)
            || type == typeof(Color) || type == typeof(KeyboardShortcut);

        private static bool EsNumero(Type type) =>
            type == typeof(int) || type == typeof(float) || type == typeof(double) || type == typeof(long)
            || type == typeof(short) || type == typeof(byte) || type == typeof(uint) || type == typeof(ulong)
            || type == typeof(ushort) || type == typeof(sbyte) || type == typeof(decimal);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            if (EsNumero(valueType)) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            // A Color is written as comma-separated floats here, while BepInEx writes it as
            // hexadecimal RRGGBBAA, a form LeerColor also reads.
            if (valueType == typeof(Color))
            {
                Color c = (Color)value;
                return string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}, {3}", c.r, c.g, c.b, c.a);
            }
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            throw new InvalidOperationException($"Cannot convert from type {valueType}");
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
            if (EsNumero(valueType)) return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
            if (valueType == typeof(Color)) return LeerColor(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            throw new InvalidOperationException($"Cannot convert to type {valueType.Name}");
        }

        /// <summary>"r, g, b, a" (a optional), or the hexadecimal RRGGBB[AA] form.</summary>
        private static Color LeerColor(string value)
        {
            string texto = value.Trim();
            if (texto.Contains(","))
            {
                string[] partes = texto.Split(',');
                if (partes.Length < 3 || partes.Length > 4) throw new FormatException("A colour needs 3 or 4 numbers.");
                float[] f = new float[4] { 0f, 0f, 0f, 1f };
                for (int i = 0; i < partes.Length; i++)
                    f[i] = float.Parse(partes[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                return new Color(f[0], f[1], f[2], f[3]);
            }
            texto = texto.TrimStart('#');
            if (texto.Length != 6 && texto.Length != 8) throw new FormatException("Not a colour: " + value);
            float Canal(int i) => int.Parse(texto.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f;
            return new Color(Canal(0), Canal(1), Canal(2), texto.Length == 8 ? Canal(3) : 1f);
        }

        private static string Escape(string texto)
        {
            var sb = new StringBuilder(texto.Length);
            foreach (char c in texto)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string texto)
        {
            if (texto.IndexOf('\\') < 0) return texto;
            var sb = new StringBuilder(texto.Length);
            for (int i = 0; i < texto.Length; i++)
            {
                char c = texto[i];
                if (c != '\\' || i + 1 >= texto.Length) { sb.Append(c); continue; }
                char s = texto[++i];
                switch (s)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    default: sb.Append('\\').Append(s); break;
                }
            }
            return sb.ToString();
        }
    }
}
