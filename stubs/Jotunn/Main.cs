// Small working replacement of the Jotunn library, part Main: the library's id, its hidden root
// object and the Harmony patches that join its managers to the game. The first use of any
// manager applies the patches.
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";

        private static Harmony _harmony;
        private static GameObject _rootObject;

        /// <summary>Jotunn's own object, kept between scenes; its containers hang from it.</summary>
        public static GameObject RootObject
        {
            get
            {
                if (!_rootObject)
                {
                    _rootObject = new GameObject("_JotunnRoot");
                    UnityEngine.Object.DontDestroyOnLoad(_rootObject);
                }
                return _rootObject;
            }
        }

        /// <summary>An inactive object under the root, made once, so the prefabs under it never wake.</summary>
        internal static GameObject Container(ref GameObject container, string name)
        {
            if (!container)
            {
                container = new GameObject(name);
                container.SetActive(false);
                container.transform.SetParent(RootObject.transform, false);
            }
            return container;
        }

        /// <summary>Applies Jotunn's patches on the game once. Each patch class is applied on its own,
        /// so one missing game method doesn't keep the others out.</summary>
        internal static void Init()
        {
            if (_harmony != null) return;
            _harmony = new Harmony(ModGuid);
            foreach (Type tipo in AccessTools.GetTypesFromAssembly(typeof(Main).Assembly)
                         .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0))
            {
                try
                {
                    _harmony.CreateClassProcessor(tipo).Patch();
                }
                catch (Exception e)
                {
                    Logger.Log(Logger.Nivel.Error, ModName, "Could not apply " + tipo.FullName + ": " + e.Message);
                }
            }
        }

        /// <summary>Raises an event, handler by handler, so that one failing handler doesn't stop the rest.</summary>
        internal static void SafeInvoke(Action evento, string nombre)
        {
            if (evento == null) return;
            foreach (Action manejador in evento.GetInvocationList().Cast<Action>())
            {
                try
                {
                    manejador();
                }
                catch (Exception e)
                {
                    Logger.Log(Logger.Nivel.Error, ModName, $"Exception in {nombre} handler {manejador.Method.DeclaringType?.Name}.{manejador.Method.Name}: {e}");
                }
            }
        }
    }
}
