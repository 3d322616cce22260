// Small working replacement of the Jotunn library, part PrefabManager: makes the mod's prefabs
// (empty or cloned from the game's) under an inactive container, finds prefabs by name, and adds
// the mod's prefabs to ZNetScene when the game's prefabs become available.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised when ZNetScene has woken with the game's prefabs, before the mod's are added.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>The mod's prefabs by name, in the order they were added.</summary>
        internal readonly Dictionary<string, CustomPrefab> Prefabs = new Dictionary<string, CustomPrefab>();

        private GameObject _container;

        static PrefabManager()
        {
            Main.Init();
        }

        private PrefabManager() { }

        /// <summary>The inactive object under which the mod's prefabs live, so they never wake.</summary>
        internal GameObject PrefabContainer => Main.Container(ref _container, "Prefabs");

        /// <summary>A new prefab with a cube's mesh, renderer and collider and, if asked, a ZNetView.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(PrefabContainer.transform, false);
            MeshFilter filtro = prefab.AddComponent<MeshFilter>();
            filtro.sharedMesh = new Mesh { name = "Cube", bounds = new Bounds(Vector3.zero, Vector3.one) };
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<BoxCollider>();
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }

        /// <summary>A copy of the game's prefab <paramref name="baseName"/> named <paramref name="name"/>;
        /// null when that prefab doesn't exist.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (!original)
            {
                Logger.Log(Logger.Nivel.Warning, Main.ModName, $"Failed to clone prefab {name}: base prefab '{baseName}' not found.");
                return null;
            }
            return CreateClonedPrefab(name, original);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!prefab)
            {
                Logger.Log(Logger.Nivel.Warning, Main.ModName, $"Failed to clone prefab {name}: no base prefab.");
                return null;
            }
            bool antes = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                GameObject copia = Object.Instantiate(prefab, PrefabContainer.transform);
                copia.name = name;
                return copia;
            }
            finally
            {
                ZNetView.m_forceDisableInit = antes;
            }
        }

        /// <summary>Keeps the mod's prefab for ZNetScene; one name is taken once.</summary>
        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab == null || !customPrefab.IsValid())
            {
                Logger.Log(Logger.Nivel.Warning, Main.ModName, "Custom prefab is not valid: " + customPrefab);
                return;
            }
            string nombre = customPrefab.Prefab.name;
            if (Prefabs.ContainsKey(nombre))
            {
                Logger.Log(Logger.Nivel.Warning, Main.ModName, $"Custom prefab {nombre} already exists.");
                return;
            }
            Prefabs.Add(nombre, customPrefab);
            if (ZNetScene.instance) RegistrarEn(ZNetScene.instance, customPrefab.Prefab);
        }

        /// <summary>A prefab by name: the mod's, then ZNetScene's, then ObjectDB's items, then any
        /// loaded object of that name.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out CustomPrefab propio) && propio.Prefab) return propio.Prefab;
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!prefab && ObjectDB.instance) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab ? prefab : Cache.GetPrefab<GameObject>(name);
        }

        /// <summary>Adds a prefab to ZNetScene's prefabs and its name table, once.</summary>
        internal static void RegistrarEn(ZNetScene escena, GameObject prefab)
        {
            if (!escena.m_prefabs.Contains(prefab)) escena.m_prefabs.Add(prefab);
            escena.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        private void RegistrarTodos(ZNetScene escena)
        {
            foreach (CustomPrefab propio in Prefabs.Values.Where(p => p.IsValid()).ToList())
                RegistrarEn(escena, propio.Prefab);
            if (Prefabs.Count > 0)
                Logger.Log(Logger.Nivel.Info, Main.ModName, $"Added {Prefabs.Count} custom prefabs to ZNetScene.");
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static class ZNetScene_Awake
        {
            [HarmonyPriority(Priority.First)]
            private static void Postfix(ZNetScene __instance)
            {
                Main.SafeInvoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
                Instance.RegistrarTodos(__instance);
                ItemManager.Instance.RegistrarEn(__instance);
            }
        }

        /// <summary>Finds loaded objects by name and type: the game's registered prefabs first, then
        /// every loaded object, prefabs (objects that aren't awake in the scene) before live ones.</summary>
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object => (T)GetPrefab(typeof(T), name);

            public static Object GetPrefab(Type type, string name)
            {
                if (string.IsNullOrEmpty(name)) return null;
                if (type == typeof(GameObject))
                {
                    GameObject registrado = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
                    if (!registrado && ObjectDB.instance) registrado = ObjectDB.instance.GetItemPrefab(name);
                    if (registrado) return registrado;
                }
                Object vivo = null;
                foreach (Object candidato in Resources.FindObjectsOfTypeAll(type))
                {
                    if (!candidato || candidato.name != name) continue;
                    GameObject go = candidato as GameObject ?? (candidato as Component)?.gameObject;
                    if (go == null || !go.activeInHierarchy) return candidato;
                    if (vivo == null) vivo = candidato;
                }
                return vivo;
            }
        }
    }
}
