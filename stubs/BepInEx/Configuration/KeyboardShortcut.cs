// Stand-in for BepInEx's KeyboardShortcut: a main key with held modifiers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            var teclas = new List<KeyCode> { mainKey };
            if (mainKey != KeyCode.None && modifiers != null)
                teclas.AddRange(modifiers.Where(m => m != KeyCode.None && m != mainKey).Distinct().OrderBy(m => (int)m));
            _allKeys = teclas.ToArray();
        }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => _allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        /// <summary>"Main + Modifier + ...", as the .cfg holds it.</summary>
        public string Serialize() => string.Join(" + ", (_allKeys ?? new[] { KeyCode.None }).Select(k => k.ToString()));

        /// <summary>
        /// An unknown key name throws here, while BepInEx logs the error and returns Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            if (string.IsNullOrWhiteSpace(str)) return Empty;
            KeyCode[] teclas = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => (KeyCode)Enum.Parse(typeof(KeyCode), t, true))
                .ToArray();
            return teclas.Length == 0 ? Empty : new KeyboardShortcut(teclas[0], teclas.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);

        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : (_allKeys ?? new KeyCode[0]).Aggregate(17, (h, k) => h * 31 + (int)k);
    }
}
