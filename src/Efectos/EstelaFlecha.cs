using Jotunn.Managers;
using UnityEngine;

namespace RelicsOfAsgard.Efectos
{
    /// <summary>
    /// Ýdalir: estela del color del arma en las flechas disparadas con ella. Se pone en el Start,
    /// después del Awake del proyectil.
    /// </summary>
    internal class EstelaFlecha : MonoBehaviour
    {
        /// <summary>
        /// Marca en el ZDO de la flecha disparada con Ýdalir, para que sus copias en otros clientes
        /// también pongan la estela al despertar.
        /// </summary>
        private static readonly int ZdoFlecha = "roa_ydalir_flecha".GetStableHashCode();

        /// <summary>
        /// Setup only happens on the shooting client. The ZDO flag lets other clients' copies of
        /// the arrow add the trail when they wake. Any Ýdalir stage above 0 counts.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Projectile), "Setup")]
        private static class Projectile_Setup
        {
            private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
            {
                if (!(owner is Player) || Armas.Legendaria.EtapaDe(item, "Ydalir") == 0)
                {
                    return;
                }

                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    nview.GetZDO().Set(ZdoFlecha, true);
                }

                Poner(__instance.gameObject);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Projectile), "Awake")]
        private static class Projectile_Awake
        {
            /// <summary>
            /// On the shooting client Awake runs before Setup, so the flag is still false there and
            /// Setup adds the trail. Poner ignores a second call on the same arrow.
            /// </summary>
            private static void Postfix(Projectile __instance)
            {
                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && nview.GetZDO().GetBool(ZdoFlecha, false))
                {
                    Poner(__instance.gameObject);
                }
            }
        }

        private static void Poner(GameObject flecha)
        {
            // Fx.Activados is null until the effects configuration exists.
            if (Fx.Activados == null || !Fx.Activados.Value || flecha.GetComponent<EstelaFlecha>() != null)
            {
                return;
            }

            flecha.AddComponent<EstelaFlecha>();
        }

        private void Start()
        {
            // A width of 0 or less turns the arrow trail off.
            if (Fx.EstelaFlechaAncho.Value <= 0f)
            {
                return;
            }

            Fx.Estela(transform, Fx.ColorArma("Ydalir"), Fx.EstelaFlechaAncho.Value, 0.6f, 1.6f);
        }
    }
}
