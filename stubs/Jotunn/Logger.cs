// Small working replacement of the Jotunn library, part Logger: log lines to standard output with
// the name of the plug-in that calls it, "[Info   :Relics of Asgard] msg".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;

namespace Jotunn
{
    public static class Logger
    {
        internal enum Nivel { Error, Warning, Info }

        private static readonly Dictionary<string, ManualLogSource> _fuentes = new Dictionary<string, ManualLogSource>();
        private static readonly Dictionary<Assembly, string> _nombres = new Dictionary<Assembly, string>();

        public static void LogError(object data) => Log(Nivel.Error, Llamante(), data);
        public static void LogWarning(object data) => Log(Nivel.Warning, Llamante(), data);
        public static void LogInfo(object data) => Log(Nivel.Info, Llamante(), data);

        internal static void Log(Nivel nivel, string fuente, object data)
        {
            if (!_fuentes.TryGetValue(fuente, out ManualLogSource log))
                _fuentes[fuente] = log = BepInEx.Logging.Logger.CreateLogSource(fuente);
            switch (nivel)
            {
                case Nivel.Error: log.LogError(data); break;
                case Nivel.Warning: log.LogWarning(data); break;
                case Nivel.Info: log.LogInfo(data); break;
            }
        }

        /// <summary>The name of the plug-in whose code called the logger: the [BepInPlugin] name in the
        /// assembly of the first caller outside Jotunn.</summary>
        private static string Llamante()
        {
            Assembly propio = typeof(Logger).Assembly;
            foreach (StackFrame marco in new StackTrace(1, false).GetFrames())
            {
                Assembly ensamblado = marco.GetMethod()?.DeclaringType?.Assembly;
                if (ensamblado == null || ensamblado == propio) continue;
                return NombreDe(ensamblado);
            }
            return Main.ModName;
        }

        private static string NombreDe(Assembly ensamblado)
        {
            if (_nombres.TryGetValue(ensamblado, out string nombre)) return nombre;
            Type[] tipos;
            try { tipos = ensamblado.GetTypes(); }
            catch (ReflectionTypeLoadException e) { tipos = e.Types.Where(t => t != null).ToArray(); }
            BepInPlugin meta = tipos.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t))
                .Select(BepInPlugin.FromType).FirstOrDefault(m => m != null);
            nombre = meta?.Name ?? ensamblado.GetName().Name;
            _nombres[ensamblado] = nombre;
            return nombre;
        }
    }
}
