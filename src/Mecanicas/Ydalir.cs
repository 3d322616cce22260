using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using RelicsOfAsgard.Armas;
using RelicsOfAsgard.Configuracion;
using RelicsOfAsgard.Efectos;
using UnityEngine;

namespace RelicsOfAsgard.Mecanicas
{
    /// <summary>
    /// Ýdalir: tensado rápido y marca del objetivo.
    ///  - Acelera el tensado del arco de un jugador según la etapa y la calidad
    ///    (<c>ConfigReliquias.TensadoYdalir</c>), acotando el resultado a 1.
    ///  - Cada flecha que golpea a una criatura la marca durante <c>MarcaDuracion</c> segundos
    ///    con el porcentaje de la etapa (<c>ConfigReliquias.MarcaYdalir</c>). Mientras dure la
    ///    marca, todo daño de un jugador a esa criatura se multiplica por (1 + porcentaje).
    ///    Cada flecha nueva reinicia la marca: no se apila. La expiración y el porcentaje
    ///    viajan en el ZDO de la criatura.
    /// </summary>
    internal static class Ydalir
    {
        private const string Id = "Ydalir";

        /// <summary>
        /// Every client hashes the same key strings, so the mark written by the owner can be read
        /// anywhere.
        /// </summary>
        private static readonly int ZdoMarcaHasta = "roa_marca_hasta".GetStableHashCode();
        private static readonly int ZdoMarcaPct   = "roa_marca_pct".GetStableHashCode();

        private static readonly int[] HashEtapa;

        static Ydalir()
        {
            // Six slots let the stage number index the array directly. Slot 0 is never compared.
            HashEtapa = new int[6];
            var def = DefinicionArma.Buscar(Id);
            for (int e = 1; e <= DefinicionArma.NumEtapas; e++)
                HashEtapa[e] = def.Prefab(e).GetStableHashCode();
        }

        /// <summary>
        /// Etapa de Ýdalir equipada por el jugador (0 si ninguna), leyendo el objeto de la
        /// mano izquierda sincronizado en su ZDO.
        /// </summary>
        private static int EtapaEquipada(Player jugador)
        {
            ZNetView nv = jugador.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null) return 0;

            // The left-hand item is read from the ZDO because on the creature owner's client the
            // archer may be a remote player.
            int prefab = zdo.GetInt(ZDOVars.s_leftItem, 0);
            for (int e = 1; e <= DefinicionArma.NumEtapas; e++)
                if (HashEtapa[e] == prefab) return e;
            return 0;
        }

        /// <summary>Porcentaje de marca vigente en un ZDO; 0 si no hay marca o ha caducado.</summary>
        private static float MarcaActiva(ZDO zdo)
        {
            long hasta = zdo.GetLong(ZdoMarcaHasta, 0L);
            // The expiry is stored in network-time ticks. Without ZNet the creature counts as
            // unmarked. An expired mark stays in the ZDO but reads as 0.
            if (hasta <= 0L || ZNet.instance == null || ZNet.instance.GetTime().Ticks > hasta) return 0f;
            return zdo.GetFloat(ZdoMarcaPct, 0f);
        }

        /// <summary>Porcentaje de marca vigente en el ZDO de un personaje; 0 si no hay marca o ha caducado.</summary>
        public static float MarcaDe(Character c)
        {
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return 0f;
            return MarcaActiva(nv.GetZDO());
        }

        /// <summary>
        /// Tensado rápido: con Ýdalir en manos de un jugador, el porcentaje de tensado se
        /// multiplica por (1 + aceleración de la etapa) y se acota a 1. Los demás casos se
        /// dejan sin tocar.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackDrawPercentage))]
        private static class Humanoid_GetAttackDrawPercentage
        {
            private static void Postfix(Humanoid __instance, ref float __result)
            {
                // A draw of 0 or a full draw is left alone, since only a partial draw can be sped
                // up.
                if (__result <= 0f || __result >= 1f || !__instance.IsPlayer()) return;

                ItemDrop.ItemData arma = __instance.GetCurrentWeapon();
                int etapa = Legendaria.EtapaDe(arma, Id);
                if (etapa == 0) return;

                float acelera = ConfigReliquias.TensadoYdalir(etapa, arma.m_quality);
                // Example: a 0.5 draw with a speed-up of 0.3 becomes 0.65. A 0.9 draw would give
                // 1.17 and is clamped to 1.
                __result = Mathf.Clamp01(__result * (1f + acelera));
            }
        }

        /// <summary>
        /// Marcado: en el cliente dueño de la criatura, aplica la marca vigente a todo golpe de
        /// un jugador y, si el golpe es de arco con Ýdalir equipado, anota la marca
        /// —expiración y porcentaje— en el ZDO de la criatura. El efecto visual solo se lanza
        /// cuando no había marca vigente.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    if (__instance.IsPlayer() || hit == null) return;

                    ZNetView nv = __instance.GetComponent<ZNetView>();
                    // Only the owner modifies the hit, so the multiplier is never applied twice.
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;               // un único dueño actúa

                    Player portador = hit.GetAttacker() as Player;
                    if (portador == null) return;

                    ZDO zdo = nv.GetZDO();

                    // La marca vigente se aplica a cualquier golpe de un jugador, sea o no de arco.
                    float marca = MarcaActiva(zdo);
                    // The mark is read before the refresh below. An arrow gets the bonus only from
                    // an earlier mark, never from the one it sets. Example: 0.25 multiplies damage
                    // by 1.25.
                    if (marca > 0f) hit.ApplyModifier(1f + marca);

                    if (hit.m_skill != Skills.SkillType.Bows) return;

                    int etapa = EtapaEquipada(portador);
                    if (etapa == 0) return;
                    float pct = ConfigReliquias.MarcaYdalir(etapa);
                    if (pct <= 0f) return;                       // marca desactivada en esta etapa

                    // Efecto solo en la primera flecha de cada marca; las siguientes se limitan
                    // a refrescarla.
                    if (marca <= 0f)
                        Fx.Todos("Ydalir_Marca", __instance.GetCenterPoint(),
                                 Quaternion.identity, nv, 1f, Id);

                    float duracion = ConfigReliquias.Armas[Id].MarcaDuracion.Value;
                    // Example: 8 seconds add 80,000,000 ticks to the current network time.
                    long hasta = ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(duracion).Ticks;

                    // Both values are overwritten. A new arrow restarts the duration and replaces
                    // the percentage, even with a lower one.
                    zdo.Set(ZdoMarcaHasta, hasta);
                    zdo.Set(ZdoMarcaPct, pct);
                    Registro.Depurar($"Ýdalir {etapa}: {__instance.m_name} marcado {duracion} s " +
                                     $"(+{pct * 100f:0} %).");
                }
                catch (Exception e) { Registro.Error($"Marca de Ýdalir: {e}"); }
            }
        }
    }
}
