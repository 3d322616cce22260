// Stand-in for BepInEx's ConfigFile: the plug-in's settings, read from and written to its .cfg
// ("[Section]" headers, descriptions as "##" comments, "Key = value" lines).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly BepInPlugin _ownerMetadata;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file whose settings aren't bound yet; kept and written back.</summary>
        private readonly Dictionary<ConfigDefinition, string> _orphanedEntries = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        /// <summary>Save the file whenever a setting is bound or changes.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");

            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existente))
            {
                // Binding the same setting again gives the same entry.
                if (existente is ConfigEntry<T> mismo) return mismo;
                throw new ArgumentException($"The setting {configDefinition} is already bound with type {existente.SettingType.Name}.");
            }

            var entrada = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entrada;

            if (_orphanedEntries.TryGetValue(configDefinition, out string guardado))
            {
                // The value from the file is taken without announcing it as a change.
                bool guardar = SaveOnConfigSet;
                SaveOnConfigSet = false;
                try { entrada.SetSerializedValue(guardado); }
                finally { SaveOnConfigSet = guardar; }
                _orphanedEntries.Remove(configDefinition);
            }

            if (SaveOnConfigSet) Save();
            return entrada;
        }

        /// <summary>Reads the file again; bound settings take the values it holds.</summary>
        public void Reload()
        {
            // No ConfigReloaded event is raised here, unlike BepInEx, which raises it after a
            // reload.
            _orphanedEntries.Clear();
            string seccion = "";
            foreach (string crudo in File.ReadAllLines(ConfigFilePath))
            {
                string linea = crudo.Trim();
                if (linea.Length == 0 || linea.StartsWith("#")) continue;
                if (linea.StartsWith("[") && linea.EndsWith("]"))
                {
                    seccion = linea.Substring(1, linea.Length - 2);
                    continue;
                }
                int igual = linea.IndexOf('=');
                if (igual < 0) continue;
                string clave = linea.Substring(0, igual).Trim();
                string valor = linea.Substring(igual + 1).Trim();
                if (clave.Length == 0) continue;
                var definicion = new ConfigDefinition(seccion, clave);
                if (_entries.TryGetValue(definicion, out ConfigEntryBase entrada))
                {
                    bool guardar = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    try { entrada.SetSerializedValue(valor); }
                    finally { SaveOnConfigSet = guardar; }
                }
                else
                {
                    _orphanedEntries[definicion] = valor;
                }
            }
        }

        /// <summary>Writes every setting, bound or only read from the file, grouped by section.</summary>
        public void Save()
        {
            string carpeta = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);

            var todas = _entries.Select(kv => (def: kv.Key, entrada: kv.Value, valor: kv.Value.GetSerializedValue()))
                .Concat(_orphanedEntries.Select(kv => (def: kv.Key, entrada: (ConfigEntryBase)null, valor: kv.Value)));

            using (var escritor = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
            {
                if (_ownerMetadata != null)
                {
                    escritor.WriteLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                    escritor.WriteLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                    escritor.WriteLine();
                }

                foreach (var seccion in todas.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    escritor.WriteLine("[" + seccion.Key + "]");
                    foreach (var ajuste in seccion.OrderBy(x => x.def.Key, StringComparer.Ordinal))
                    {
                        escritor.WriteLine();
                        ajuste.entrada?.WriteDescription(escritor);
                        escritor.WriteLine(ajuste.def.Key + " = " + ajuste.valor);
                    }
                    escritor.WriteLine();
                }
            }
        }

        /// <summary>
        /// This stub only saves, while BepInEx's ConfigFile also raises its own SettingChanged
        /// event for the changed entry.
        /// </summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedSetting)
        {
            if (SaveOnConfigSet) Save();
        }
    }
}
