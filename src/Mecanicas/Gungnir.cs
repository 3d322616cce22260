using System;
using HarmonyLib;
using RelicsOfAsgard.Armas;
using RelicsOfAsgard.Configuracion;
using UnityEngine;

namespace RelicsOfAsgard.Mecanicas
{
    /// <summary>
    /// Gungnir: lanza recto, regresa sola y, tras volver, no se puede lanzar hasta recargar. El
    /// vuelo lo lleva el componente VueloGungnir; aquí van los parches y los avisos.
    /// </summary>
    internal static class Gungnir
    {
        private const string Id = "Gungnir";

        /// <summary>La lanza mientras vuela: no se puede volver a equipar hasta que acabe el vuelo.</summary>
        internal static ItemDrop.ItemData EnVuelo;

        /// <summary>
        /// -1 means no cooldown at start, so the first throw is always allowed.
        /// </summary>
        private static float _recargaHasta = -1f;
        /// <summary>
        /// Starting at -10 lets the first cooldown notice show at once.
        /// </summary>
        private static float _ultimoAviso = -10f;

        private static readonly AccessTools.FieldRef<Attack, Humanoid> AtaquePersonaje = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AtaqueArma = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

        internal static ConfigReliquias.ConfigArma C
        {
            get { return ConfigReliquias.Armas[Id]; }
        }

        internal static void EmpezarRecarga()
        {
            _recargaHasta = Time.time + C.Recarga.Value;
        }

        internal static int AtravesarEtapa(int etapa)
        {
            // Atravesar is a comma list with one value per stage. Stage is clamped to 1–5. For
            // example, with "1,2,3", stage 2 gives 2 and stage 4 gives the default 1. Negative
            // values become 0, and unparsable entries give 1.
            string[] niveles = C.Atravesar.Value.Split(',');
            int i = Mathf.Clamp(etapa, 1, DefinicionArma.NumEtapas) - 1;
            if (i < niveles.Length && int.TryParse(niveles[i].Trim(), out int valor))
            {
                return Mathf.Max(0, valor);
            }
            return 1;
        }

        /// <summary>
        /// Mientras Gungnir recarga no se puede lanzar de nuevo: se cancela el ataque secundario
        /// y se avisa, como mucho, una vez por segundo.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Humanoid_StartAttack
        {
            private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                try
                {
                    if (!secondaryAttack || __instance != Player.m_localPlayer || Time.time >= _recargaHasta)
                    {
                        return true;
                    }
                    if (Legendaria.EtapaDe(__instance.GetCurrentWeapon(), Id) == 0)
                    {
                        return true;
                    }
                    // The notice appears at most once per second, and the remaining time is
                    // rounded up. For example, 2.3 s left shows 3.
                    if (Time.time - _ultimoAviso > 1f)
                    {
                        _ultimoAviso = Time.time;
                        string mensaje = Localization.instance.Localize("$roa_msg_gungnir_recarga");
                        __instance.Message(MessageHud.MessageType.Center, string.Format(mensaje, Mathf.CeilToInt(_recargaHasta - Time.time)));
                    }
                    __result = false; // se cancela el ataque
                    return false;
                }
                catch (Exception e)
                {
                    Registro.Error(string.Format("Gungnir: {0}", e));
                    return true;
                }
            }
        }

        /// <summary>
        /// Convierte el proyectil recién creado en el que vuela y vuelve: respawnItemOnHit
        /// generaría una lanza extra al golpear y los enganches la dejarían clavada.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class Projectile_Setup
        {
            private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
            {
                try
                {
                    if (owner == null || owner != Player.m_localPlayer)
                    {
                        return;
                    }
                    int etapa = Legendaria.EtapaDe(item, Id);
                    if (etapa == 0)
                    {
                        return;
                    }
                    __instance.m_spawnItem = null;
                    __instance.m_respawnItemOnHit = false;
                    __instance.m_attachToClosestBone = false;
                    __instance.m_attachToRigidBody = false;
                    __instance.m_stayAfterHitDynamic = true;
                    // The configured factor scales the projectile's own gravity. 0 makes it fly
                    // flat.
                    __instance.m_gravity *= C.VueloGravedad.Value;
                    __instance.gameObject.AddComponent<VueloGungnir>().Iniciar(__instance, (Player)owner, item, etapa);
                }
                catch (Exception e)
                {
                    Registro.Error(string.Format("Lanzamiento de Gungnir: {0}", e));
                }
            }
        }

        /// <summary>
        /// En vez de gastar la lanza lanzada, se desequipa y queda marcada como en vuelo.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "ConsumeItem")]
        private static class Attack_ConsumeItem
        {
            private static bool Prefix(Attack __instance)
            {
                Humanoid personaje = AtaquePersonaje(__instance);
                ItemDrop.ItemData item = AtaqueArma(__instance);
                if (personaje == null || personaje != Player.m_localPlayer || Legendaria.EtapaDe(item, Id) == 0)
                {
                    return true;
                }
                // The throw is turned into being unequipped only while a flight component is
                // active. Otherwise the item is consumed as usual.
                if (VueloGungnir.Activo == null)
                {
                    return true;
                }
                personaje.UnequipItem(item, false);
                EnVuelo = item;
                return false;
            }
        }

        /// <summary>La lanza no se puede volver a equipar mientras vuela.</summary>
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class Humanoid_EquipItem
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (EnVuelo == null || item != EnVuelo || __instance != Player.m_localPlayer)
                {
                    return true;
                }
                // EnVuelo is cleared lazily, on the first equip attempt after the flight component
                // is gone.
                if (VueloGungnir.Activo == null)
                {
                    EnVuelo = null; // el vuelo ha acabado: se puede volver a equipar con normalidad
                    return true;
                }
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Impactos de Gungnir: atraviesa a los personajes (una vez a cada uno por viaje) y,
        /// contra el suelo, el agua u otros objetos, emprende la vuelta.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class Projectile_OnHit
        {
            private static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, out Character __state)
            {
                __state = null;
                VueloGungnir vuelo = __instance.GetComponent<VueloGungnir>();
                if (vuelo == null)
                {
                    return true;
                }
                try
                {
                    // While returning, every hit is ignored so the spear passes through everything
                    // on its way back.
                    if (vuelo.Volviendo)
                    {
                        return false;
                    }
                    GameObject hitObject = (collider != null) ? Projectile.FindHitObject(collider) : null;
                    Character personaje = (hitObject != null) ? hitObject.GetComponent<Character>() : null;
                    if (personaje != null)
                    {
                        if (personaje == vuelo.Jugador || vuelo.Golpeados.Contains(personaje))
                        {
                            return false; // al jugador no se le golpea; a los demás, una vez por viaje
                        }
                        // The original OnHit then deals the damage to the character. The postfix
                        // records the hit afterwards through __state, so each character is hit
                        // only once per trip.
                        __instance.m_onlyStopOnTerrain = true; // sigue recta tras atravesar al personaje
                        __state = personaje;
                        return true;
                    }
                    (water ? __instance.m_hitWaterEffects : __instance.m_hitEffects)
                        .Create(hitPoint, Quaternion.identity);
                    vuelo.Volver(water ? "agua" : (hitObject != null) ? hitObject.name : "suelo");
                    return false;
                }
                catch (Exception e)
                {
                    Registro.Error(string.Format("Impacto de Gungnir: {0}", e));
                    return true;
                }
            }

            private static void Postfix(Projectile __instance, Character __state)
            {
                if (__state == null)
                {
                    return;
                }
                VueloGungnir vuelo = __instance.GetComponent<VueloGungnir>();
                if (vuelo != null)
                {
                    vuelo.Golpe(__state);
                }
            }
        }
    }
}
