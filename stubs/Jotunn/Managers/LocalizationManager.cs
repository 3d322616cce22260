// Small working replacement of the Jotunn library, part LocalizationManager: keeps each mod's
// translations and writes them into the game's Localization, English first (the language every
// player falls back to), then the player's language.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public const string DefaultLanguage = "English";

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly Dictionary<Assembly, CustomLocalization> _localizaciones = new Dictionary<Assembly, CustomLocalization>();

        static LocalizationManager()
        {
            Main.Init();
        }

        private LocalizationManager() { }

        /// <summary>The calling mod's translations.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomLocalization GetLocalization()
        {
            Assembly mod = Assembly.GetCallingAssembly();
            if (!_localizaciones.TryGetValue(mod, out CustomLocalization localizacion))
                _localizaciones[mod] = localizacion = new CustomLocalization();
            return localizacion;
        }

        /// <summary>Writes the translations into the game's Localization, if the game has it.</summary>
        internal void Aplicar()
        {
            Localization juego = Localization.instance;
            if (juego != null) Aplicar(juego, juego.GetSelectedLanguage());
        }

        private void Aplicar(Localization juego, string idioma)
        {
            foreach (CustomLocalization localizacion in _localizaciones.Values)
            {
                foreach (var kv in localizacion.GetTranslations(DefaultLanguage))
                    juego.AddWord(kv.Key, kv.Value);
                if (string.IsNullOrEmpty(idioma) || idioma == DefaultLanguage) continue;
                foreach (var kv in localizacion.GetTranslations(idioma))
                    juego.AddWord(kv.Key, kv.Value);
            }
        }

        /// <summary>The game loads a language's words; the mods' words join them.</summary>
        [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
        private static class Localization_SetupLanguage
        {
            private static void Postfix(Localization __instance, object[] __args)
            {
                string idioma = __args.Length > 0 ? __args[0] as string : null;
                Instance.Aplicar(__instance, string.IsNullOrEmpty(idioma) ? __instance.GetSelectedLanguage() : idioma);
            }
        }
    }
}
