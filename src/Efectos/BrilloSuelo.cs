using System.Collections.Generic;
using HarmonyLib;
using RelicsOfAsgard.Armas;
using RelicsOfAsgard.Configuracion;
using UnityEngine;

namespace RelicsOfAsgard.Efectos
{
    /// <summary>
    /// Una luz del color de su arma y la columna del altar de su lugar en
    /// cada reliquia tirada en el mundo. Va en el propio GameObject de la
    /// ItemDrop, así que cualquier destrucción, la recogida incluida, se lo
    /// lleva consigo. Las columnas se sacan una vez por arma del bundle de
    /// modelos y se guardan en caché.
    /// </summary>
    internal class BrilloSuelo : MonoBehaviour
    {
        /// <summary>
        /// The Postfix sets this right after AddComponent, before Start reads it.
        /// </summary>
        public string Arma;

        private Transform _raiz;
        private Light _luz;
        private float _luzBase;
        private float _fase;
        /// <summary>
        /// The cache is static and shared by all drops. Null entries are stored too, so a missing
        /// column is searched for and warned about once per weapon.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _columnas = new Dictionary<string, GameObject>();

        private void Start()
        {
            var color = Fx.ColorArma(Arma);

            _raiz = new GameObject("RoA_BrilloSuelo").transform;
            _raiz.SetParent(transform, false);

            _luz = _raiz.gameObject.AddComponent<Light>();
            _luz.type = LightType.Point;
            _luz.color = color;
            _luz.range = 4f;
            // For example, a setting of 0.5 gives 0.6. A setting of zero or less leaves the light
            // disabled.
            _luzBase = 1.2f * ConfigReliquias.SueloLuz.Value;
            _luz.intensity = _luzBase;
            _luz.shadows = LightShadows.None;
            _luz.enabled = _luzBase > 0f;
            // A random phase keeps drops lying side by side from pulsing in step.
            _fase = UnityEngine.Random.value * 10f;

            float escala = ConfigReliquias.SueloColumna.Value;
            if (escala > 0f)
            {
                var prefab = ColumnaDelAltar(Arma);
                if (prefab != null)
                {
                    var torre = Instantiate(prefab, _raiz, false);
                    torre.name = "Columna";
                    // Un poco enterrada en el suelo.
                    torre.transform.localPosition = Vector3.down * 0.3f;
                    torre.transform.localRotation = Quaternion.identity;
                    var s = prefab.transform.localScale;
                    // The column is 60% as wide, and its height follows the setting. For example,
                    // a setting of 2 doubles it.
                    torre.transform.localScale = new Vector3(s.x * 0.6f, s.y * escala, s.z * 0.6f);
                    // The colliders are removed so the column neither blocks movement nor catches
                    // the drop itself.
                    foreach (var c in torre.GetComponentsInChildren<Collider>(true))
                    {
                        Destroy(c);
                    }
                }
            }

            // This places the root in the first frame, before any LateUpdate.
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (_raiz == null)
            {
                return;
            }
            // La raíz sigue a la pieza en posición, pero sin su giro y
            // deshaciendo su escala, para que luz y columna queden derechas y
            // a tamaño real.
            _raiz.position = transform.position;
            _raiz.rotation = Quaternion.identity;
            var s = transform.lossyScale;
            // The 0.001 floor avoids dividing by zero on a collapsed scale.
            _raiz.localScale = new Vector3(1f / Mathf.Max(0.001f, s.x),
                1f / Mathf.Max(0.001f, s.y), 1f / Mathf.Max(0.001f, s.z));

            if (_luz != null && _luz.enabled)
            {
                // The light pulses between 0.6 and 1.0 of its base, with a period of about 4.5 s
                // (2π / 1.4).
                _luz.intensity = _luzBase * (0.8f + 0.2f * Mathf.Sin(Time.time * 1.4f + _fase));
            }
        }

        /// <summary>
        /// La columna del prefab del lugar de la reliquia, guardada en caché
        /// por arma (también cuando no se encuentra).
        /// </summary>
        private static GameObject ColumnaDelAltar(string arma)
        {
            if (_columnas.TryGetValue(arma, out var cacheado))
            {
                return cacheado;
            }
            var lugar = Modelos.Bundle != null ? Modelos.Bundle.LoadAsset<GameObject>("RoA_Lugar_" + arma) : null;
            var columna = lugar != null ? lugar.transform.Find("RoA_Efectos/Columna") : null;
            // Si no está en esa ruta, se busca por nombre en todo el prefab.
            if (columna == null && lugar != null)
            {
                foreach (var t in lugar.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "Columna") { columna = t; break; }
                }
            }
            var prefab = columna != null ? columna.gameObject : null;
            if (prefab == null)
            {
                Registro.Aviso("Brillo en el suelo: no encuentro la columna del altar de " + arma + ".");
            }
            _columnas[arma] = prefab;
            return prefab;
        }

        /// <summary>
        /// Cada reliquia que nace como objeto en el mundo, con su ZNetView,
        /// recibe su brillo.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class ItemDrop_Awake
        {
            private static void Postfix(ItemDrop __instance)
            {
                if (!ConfigReliquias.SueloBrillo.Value
                    || __instance.GetComponent<BrilloSuelo>() != null)
                {
                    return;
                }
                if (!Legendaria.Identificar(__instance.m_itemData, out var arma, out var _))
                {
                    return;
                }
                var nv = __instance.GetComponent<ZNetView>();
                // Drops without a ZNetView get no glow.
                if (nv == null)
                {
                    return;
                }
                var brillo = __instance.gameObject.AddComponent<BrilloSuelo>();
                brillo.Arma = arma.Id;
            }
        }
    }
}
