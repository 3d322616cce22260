/*
 * Harmony patches turn the Hrimnir special into a throw that takes the weapon out of the hand
 * until the throw ends. The StartAttack prefix blocks the local player's special while a throw is
 * active or on cooldown, and blocks any attack by a frozen humanoid. Setup makes the projectile
 * stick where it hits and hands it to its LanzadaHrimnir component. ConsumeItem unequips the
 * weapon instead of spending it and stores it in EnVuelo. EquipItem refuses that item while
 * LanzadaHrimnir.Activa exists. Player.Update watches the recall key, and OnHit lets the native
 * hit run for characters, then freezes enemies and sticks the weapon.
 */
using System;
using BepInEx;
using RelicsOfAsgard.Configuracion;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RelicsOfAsgard.Mecanicas
{
    /// <summary>
    /// Hrímnir: su especial lanza el arma, que congela a los enemigos que alcanza y se clava donde choca.
    /// Mientras vuela no se puede equipar; la tecla de llamada la hace volver.
    /// </summary>
    internal static class Hrimnir
    {
        /// <summary>
        /// Reads Attack's private m_character so the ConsumeItem prefix can tell who is attacking.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AtaquePersonaje =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AtaqueArma =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        /// <summary>
        /// A delegate to Player's parameterless TakeInput, so the recall key is ignored whenever
        /// the game reports that the player is not taking input.
        /// </summary>
        private static readonly Func<Player, bool> TomaEntrada =
            AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput", Type.EmptyTypes));

        private const string Id = "Hrimnir";
        internal const string NombreCongelado = "SE_RoA_Congelado";
        internal const string NombreEscarcha = "SE_RoA_Escarcha";
        internal static readonly int HashCongelado = NombreCongelado.GetStableHashCode();
        internal static readonly int HashEscarcha = NombreEscarcha.GetStableHashCode();

        /// <summary>El arma que está en vuelo; null mientras no hay lanzada.</summary>
        internal static ItemDrop.ItemData EnVuelo;

        /// <summary>
        /// Time.time at which the cooldown ends; the starting value of -1 is below any Time.time,
        /// so the first special is never blocked.
        /// </summary>
        private static float _recargaHasta = -1f;
        /// <summary>
        /// Time of the last cooldown message; the starting value of -10 lets the first message show
        /// at once.
        /// </summary>
        private static float _ultimoAviso = -10f;

        /// <summary>
        /// Looks up the "Hrimnir" entry on every access; if the entry is missing, the dictionary
        /// indexer throws.
        /// </summary>
        internal static ConfigReliquias.ConfigArma C => ConfigReliquias.Armas[Id];

        /// <summary>Arranca la recarga del especial.</summary>
        internal static void EmpezarRecarga()
        {
            // With Recarga at 30 and Time.time at 100, the special stays blocked until 130.
            _recargaHasta = Time.time + C.Recarga.Value;
        }

        /// <summary>El atajo capturado por BepInEx, contra el teclado del instante: la tecla principal recién bajada y los modificadores mantenidos.</summary>
        internal static bool Pulsada(KeyboardShortcut atajo)
        {
            // An unbound shortcut never fires, and GetKeyDown is true only on the frame the key
            // goes down, so holding the key triggers once.
            if (atajo.MainKey == KeyCode.None || !UnityInput.Current.GetKeyDown(atajo.MainKey)) return false;
            // Every listed modifier must be held; extra keys that are held but not listed do not
            // cancel the shortcut.
            foreach (KeyCode modificador in atajo.Modifiers)
                if (!UnityInput.Current.GetKey(modificador)) return false;
            return true;
        }

        /// <summary>Registra los efectos de estado de congelación y escarcha.</summary>
        internal static void Inicializar()
        {
            CongeladoSE congelado = ScriptableObject.CreateInstance<CongeladoSE>();
            congelado.name = NombreCongelado;
            congelado.m_name = "$roa_se_congelado";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(congelado, fixReference: false));

            EscarchaSE escarcha = ScriptableObject.CreateInstance<EscarchaSE>();
            escarcha.name = NombreEscarcha;
            escarcha.m_name = "$roa_se_escarcha";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(escarcha, fixReference: false));
        }

        /// <summary>Le causa daño de hielo que no se puede bloquear ni esquivar.</summary>
        internal static void DanoHielo(Character c, float dano)
        {
            // A null target or a damage of zero or less does nothing.
            if (c == null || dano <= 0f) return;
            HitData h = new HitData();
            h.m_damage.m_frost = dano;
            h.m_point = c.GetCenterPoint();
            h.m_dir = Vector3.up;
            h.m_blockable = false;
            h.m_dodgeable = false;
            c.Damage(h);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class Humanoid_StartAttack
        {
            /// <summary>
            /// Returning false skips the original StartAttack, and __result becomes its return
            /// value, so false means no attack started.
            /// </summary>
            private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                try
                {
                    // The frozen check comes first and covers every humanoid and both attack
                    // types.
                    if (CongeladoSE.Congelado(__instance))
                    {
                        __result = false;
                        return false;
                    }

                    // The remaining checks apply only to the local player's secondary attack.
                    if (!secondaryAttack || __instance != Player.m_localPlayer) return true;
                    // Only one throw at a time: a second special is refused while the first is
                    // still flying.
                    if (EnVuelo != null && LanzadaHrimnir.Activa != null) { __result = false; return false; }

                    // A stage of 0 is treated as not Hrimnir, and the attack goes through
                    // untouched.
                    if (Armas.Legendaria.EtapaDe(__instance.GetCurrentWeapon(), Id) == 0) return true;
                    if (Time.time < _recargaHasta)
                    {
                        // The message is limited to one per second; with 4.2 s left, CeilToInt
                        // shows 5.
                        if (Time.time - _ultimoAviso > 1f)
                        {
                            _ultimoAviso = Time.time;
                            string plantilla = Localization.instance.Localize("$roa_msg_hrimnir_recarga");
                            __instance.Message(MessageHud.MessageType.Center, string.Format(plantilla, Mathf.CeilToInt(_recargaHasta - Time.time)), 0, null);
                        }
                        __result = false;
                        return false;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    // Errors are logged and the attack is let through, so an exception does not
                    // lock the player out of attacking.
                    Registro.Error(string.Format("Hrímnir: {0}", e));
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class Projectile_Setup
        {
            private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
            {
                try
                {
                    // Only throws by the local player are changed.
                    if (owner == null || owner != Player.m_localPlayer) return;

                    int etapa = Armas.Legendaria.EtapaDe(item, Id);
                    if (etapa == 0) return;

                    LanzadaHrimnir lanzada = __instance.GetComponent<LanzadaHrimnir>();
                    // Only projectiles whose prefab carries LanzadaHrimnir are changed; all others
                    // keep their native setup.
                    if (lanzada == null) return;

                    __instance.m_spawnItem = null;   // la recupera en la mano vía su componente; no cae al suelo
                    __instance.m_respawnItemOnHit = false;
                    __instance.m_attachToClosestBone = false;   // se queda clavada donde impacta
                    __instance.m_attachToRigidBody = false;
                    __instance.m_stayAfterHitDynamic = true;
                    __instance.m_stayAfterHitStatic = true;
                    // The configured value scales the prefab's gravity; 0.5 halves how fast the
                    // arc drops.
                    __instance.m_gravity *= C.VueloGravedad.Value;

                    // Iniciar is called after the projectile fields are set.
                    lanzada.Iniciar(__instance, (Player)owner, item, etapa);
                }
                catch (Exception e)
                {
                    Registro.Error(string.Format("Lanzamiento de Hrímnir: {0}", e));
                }
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.ConsumeItem))]
        private static class Attack_ConsumeItem
        {
            private static bool Prefix(Attack __instance)
            {
                Humanoid personaje = AtaquePersonaje(__instance);
                ItemDrop.ItemData arma = AtaqueArma(__instance);
                // Any other attacker, or a weapon at stage 0, consumes items as usual.
                if (personaje == null || personaje != Player.m_localPlayer || Armas.Legendaria.EtapaDe(arma, Id) == 0)
                    return true;

                // Sólo si la lanzada salió de verdad.
                if (LanzadaHrimnir.Activa == null) return true;

                // En lugar de gastar el arma, se desequipa y queda en vuelo.
                personaje.UnequipItem(arma, false);
                EnVuelo = arma;
                // Skipping ConsumeItem keeps the item in the inventory, so it can be equipped
                // again when the throw ends.
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class Humanoid_EquipItem
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // The match is by reference, so a different copy of the same weapon can still be
                // equipped.
                if (EnVuelo == null || !ReferenceEquals(item, EnVuelo) || __instance != Player.m_localPlayer)
                    return true;

                // Si la lanzada ya no existe, el arma deja de estar en vuelo.
                if (LanzadaHrimnir.Activa == null)
                {
                    // Stale state is cleared here: once the throw object is gone, the next equip
                    // succeeds and resets EnVuelo.
                    EnVuelo = null;
                    return true;
                }

                // Reports a failed equip to the caller.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Player_Update
        {
            private static void Postfix(Player __instance)
            {
                // These cheap checks run before any key is read, so nothing happens unless a throw
                // is active.
                if (__instance != Player.m_localPlayer || EnVuelo == null || LanzadaHrimnir.Activa == null) return;
                try
                {
                    // Both the shortcut and TakeInput must pass before Volver("llamada") is
                    // called.
                    if (Pulsada(C.TeclaLlamada.Value) && TomaEntrada(__instance))
                        LanzadaHrimnir.Activa.Volver("llamada");
                }
                catch (Exception e)
                {
                    Registro.Error(string.Format("Llamada de Hrímnir: {0}", e));
                }
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        private static class Projectile_OnHit
        {
            /// <summary>
            /// __state carries the character that was hit from the Prefix to the Postfix.
            /// </summary>
            private static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, Vector3 normal, out Character __state)
            {
                __state = null;
                LanzadaHrimnir lanzada = __instance.GetComponent<LanzadaHrimnir>();
                // Only the owner's copy is handled here; other clients run the native OnHit.
                if (lanzada == null || !lanzada.EsDueño) return true;

                try
                {
                    // Ya clavada: no vuelve a impactar.
                    if (lanzada.Estado != LanzadaHrimnir.Volando) return false;

                    // FindHitObject resolves the collider to the object it belongs to, which may
                    // hold the Character.
                    GameObject objetoGolpeado = collider != null ? Projectile.FindHitObject(collider) : null;
                    Character victima = objetoGolpeado != null ? objetoGolpeado.GetComponent<Character>() : null;

                    // No se golpea a quien la lanzó.
                    if (victima == lanzada.Jugador) return false;

                    // Un personaje recibe el golpe nativo; el resto se decide en el Postfix.
                    if (victima != null)
                    {
                        __instance.m_onlyStopOnTerrain = true;
                        // Returning true lets the native hit deal the weapon's damage before the
                        // Postfix runs.
                        __state = victima;
                        return true;
                    }

                    // Clavada en el suelo, el agua o lo que sea.
                    (water ? __instance.m_hitWaterEffects : __instance.m_hitEffects).Create(hitPoint, Quaternion.identity);
                    // The reason passed on is "agua" for water, otherwise the name of the object
                    // hit, or "suelo" when there is none.
                    lanzada.Clavar(hitPoint, normal, null, water ? "agua" : (objetoGolpeado != null ? objetoGolpeado.name : "suelo"));
                    return false;
                }
                catch (Exception e)
                {
                    Registro.Error(string.Format("Impacto de Hrímnir: {0}", e));
                    // On an error, the native OnHit runs as a fallback.
                    return true;
                }
            }

            private static void Postfix(Projectile __instance, Vector3 hitPoint, Vector3 normal, Character __state)
            {
                // Harmony runs the Postfix even when the Prefix skipped OnHit, and __state is null
                // in every case except the character path.
                if (__state == null) return;

                LanzadaHrimnir lanzada = __instance.GetComponent<LanzadaHrimnir>();
                if (lanzada == null) return;

                // Only enemies are frozen, but the weapon sticks into any character it reaches.
                if (BaseAI.IsEnemy(lanzada.Jugador, __state)) lanzada.Congelar(__state);
                lanzada.Clavar(hitPoint, normal, __state, __state.m_name);
            }
        }

    }
}
