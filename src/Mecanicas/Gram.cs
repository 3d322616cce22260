/*
 * Implements a charged secondary attack for Gram on the local player through Harmony patches. The
 * StartAttack prefix turns a secondary-attack press into the start of a charge. Each frame, the
 * PlayerAttackInput postfix watches the button and releases, retries or cancels the charge, then
 * publishes the charge level to the player's ZDO and drives the charge animation. A release calls
 * StartAttack again with _lanzando set, so the prefix lets that call through, and then scales the
 * Attack it produced. The DoMeleeAttack postfix recognises that same Attack instance and spawns
 * the slash, the flash and an optional shockwave.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using RelicsOfAsgard.Armas;
using RelicsOfAsgard.Configuracion;
using RelicsOfAsgard.Efectos;
using UnityEngine;

namespace RelicsOfAsgard.Mecanicas
{
    /// <summary>
    /// Gram: espada legendaria con golpe cargado. La carga empieza con el ataque secundario
    /// (Humanoid.StartAttack) y se suelta o se cancela en Player.PlayerAttackInput.
    /// </summary>
    internal static class Gram
    {
        private const string Id = "Gram";
        /// <summary>
        /// Used for two things: the upper bound of the block timer that counts as a perfect parry,
        /// and the minimum released charge that plays the Gram_Soltar flash in DoMeleeAttack.
        /// </summary>
        private const float VentanaParry = 0.25f;

        /// <summary>Instante hasta el que la carga se mantiene completa tras un parry perfecto.</summary>
        private static float _parryHasta = -1f;

        /// <summary>Margen, en segundos, para reintentar el golpe tras soltar el botón.</summary>
        private const float MargenSoltar = 0.6f;

        private static ConfigReliquias.ConfigArma C
        {
            get { return ConfigReliquias.Armas[Id]; }
        }

        /// <summary>
        /// Carga actual del golpe de Gram, de 0 a 1 (1 → refuerzo máximo). Tras un parry perfecto
        /// la carga se mantiene completa mientras dura su efecto.
        /// </summary>
        internal static float Carga
        {
            get
            {
                // An active parry window takes precedence over the charging state, so Carga reads
                // 1 even when no charge was started; PlayerAttackInput then shows the full-charge
                // visual.
                if (Time.time < _parryHasta)
                {
                    return 1f;
                }
                if (!_cargando)
                {
                    return 0f;
                }
                // With CargaTiempo at 2 s and 1 s held, this gives 0.5; after 2 s or more Clamp01
                // caps it at 1. The 0.01 floor keeps a zero or negative setting from dividing by
                // zero.
                return Mathf.Clamp01((Time.time - _inicioCarga) / Mathf.Max(0.01f, C.CargaTiempo.Value));
            }
        }

        /// <summary>Un parry perfecto deja la carga completa sin esperar a que se cargue.</summary>
        internal static void DarCargaParry()
        {
            // This overwrites any earlier window, so a second parry restarts the duration from now
            // rather than adding to it.
            _parryHasta = Time.time + C.ParryDuracion.Value;
        }

        /// <summary>
        /// Clears both the active charge and any pending release retry. When esperarSoltar is true,
        /// the StartAttack prefix refuses a new charge until PlayerAttackInput sees the button up
        /// and clears the flag.
        /// </summary>
        private static void Cancelar(string motivo, bool esperarSoltar)
        {
            if (_cargando)
            {
                // Logs only when a charge was actually running, but the state below is reset in
                // every case.
                Registro.Depurar("Gram: carga cancelada (" + motivo + ").");
            }
            _cargando = false;
            _soltarHasta = -1f;
            _esperarSoltar = esperarSoltar; // evita relanzar la carga hasta que se suelte el botón
        }

        /// <summary>
        /// Lanza el ataque secundario y lo refuerza según la carga acumulada: daño, aturdimiento
        /// y ángulo del tajo.
        /// </summary>
        private static bool Soltar(Player jugador)
        {
            // Reads the charge before attacking, so the reinforcement matches the level that was
            // held, including a parry-granted full charge.
            float carga = Carga;
            // While _lanzando is set, the StartAttack prefix passes this call to the game and the
            // postfix does not treat it as a normal attack that cancels the charge; the finally
            // block clears it even if StartAttack throws.
            _lanzando = true;
            bool ataco;
            try
            {
                ataco = jugador.StartAttack(null, secondaryAttack: true);
            }
            finally
            {
                _lanzando = false;
            }
            // On failure _cargando and the retry window stay as they are, so PlayerAttackInput
            // calls Soltar again on later frames until _soltarHasta expires.
            if (!ataco)
            {
                return false;
            }
            // Reads the game's m_currentAttack, which the successful StartAttack call above has
            // just set.
            Attack ataque = AtaqueActual(jugador);
            if (ataque == null)
            {
                return false;
            }
            ConfigReliquias.ConfigArma cfg = C;
            // The multipliers go linearly from 1 at no charge to the configured value at full
            // charge. For example, CargaMultiplicador 2 with carga 0.5 gives ×1.5, applied on top
            // of the attack's existing multipliers.
            float multDano = Mathf.Lerp(1f, cfg.CargaMultiplicador.Value, carga);
            float multAturdimiento = Mathf.Lerp(1f, cfg.CargaAturdimiento.Value, carga);
            float anguloBase = ataque.m_attackAngle;
            ataque.m_damageMultiplier *= multDano;
            ataque.m_staggerMultiplier *= multAturdimiento;
            // The slash angle is only widened up to TajoAngulo and is never narrowed below the
            // attack's own angle.
            ataque.m_attackAngle = Mathf.Max(ataque.m_attackAngle, cfg.TajoAngulo.Value);
            // Stores the Attack instance so the DoMeleeAttack postfix can match it by reference.
            // Resetting _ondaHecha lets the effects fire once for this release.
            _ataqueCargado = ataque;
            _cargaAtaque = carga;
            _ondaHecha = false;
            _cargando = false;
            _parryHasta = -1f; // consumido por el golpe
            Registro.Depurar(string.Format("Gram: golpe cargado al {0:0} % → daño ×{1:0.00}, aturdimiento ×{2:0.00}, ",
                carga * 100f, multDano, multAturdimiento) +
                string.Format("ángulo {0:0}° → {1:0}° (animación '{2}', tipo {3}), alcance {4:0.0} m.",
                anguloBase, ataque.m_attackAngle, ataque.m_attackAnimation, ataque.m_attackType, ataque.m_attackRange));
            return true;
        }

        /// <summary>
        /// Animación que se activa mientras se carga: la forzada si la hay; si no, la de la
        /// configuración de Gram.
        /// </summary>
        private static string AnimacionDeseada
        {
            get
            {
                // A null forced animation falls back to the config value, and a null config falls
                // back to an empty string, which PonerAnimacion treats as "set no animation".
                return (AnimacionForzada ?? C.CargaAnimacion.Value ?? "").Trim();
            }
        }

        /// <summary>Animación de carga que, si se indica, sustituye a la de la configuración.</summary>
        internal static string AnimacionForzada;

        /// <summary>Informe con los parámetros y animaciones del jugador y los tensados de las armas del juego.</summary>
        internal static string InformeAnimaciones()
        {
            // Builds a diagnostic text from the Player prefab's synced animator parameter names,
            // its animation clip names, the draw-animation states of every item prefab in
            // ObjectDB, and the secondary-attack details of items whose name starts with THSword.
            StringBuilder informe = new StringBuilder();
            GameObject prefab = PrefabManager.Instance.GetPrefab("Player");
            ZSyncAnimation zanimP = (prefab != null) ? prefab.GetComponent<ZSyncAnimation>() : null;
            if (zanimP != null)
            {
                informe.AppendLine("Bools del jugador: " + string.Join(", ", zanimP.m_syncBools));
                informe.AppendLine("Floats del jugador: " + string.Join(", ", zanimP.m_syncFloats));
                informe.AppendLine("Ints del jugador: " + string.Join(", ", zanimP.m_syncInts));
            }
            Animator animP = (prefab != null) ? prefab.GetComponentInChildren<Animator>(true) : null;
            if (animP != null && animP.runtimeAnimatorController != null)
            {
                // A SortedSet removes duplicate clip names and lists them alphabetically.
                SortedSet<string> estados = new SortedSet<string>();
                foreach (AnimationClip clip in animP.runtimeAnimatorController.animationClips)
                {
                    if (clip != null)
                    {
                        estados.Add(clip.name);
                    }
                }
                informe.AppendLine("Animaciones del jugador: " + string.Join(", ", estados));
            }
            SortedSet<string> vistos = new SortedSet<string>();
            if (ObjectDB.instance != null)
            {
                foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = (go != null) ? go.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        continue;
                    }
                    // Both the primary and secondary attacks of each item are checked for a draw
                    // animation state.
                    Attack[] ataques = {drop.m_itemData.m_shared.m_attack, drop.m_itemData.m_shared.m_secondaryAttack};
                    foreach (Attack ataque in ataques)
                    {
                        if (ataque != null && !string.IsNullOrEmpty(ataque.m_drawAnimationState))
                        {
                            vistos.Add(go.name + ": " + ataque.m_drawAnimationState);
                        }
                    }
                    if (go.name.StartsWith("THSword"))
                    {
                        Attack secundario = drop.m_itemData.m_shared.m_secondaryAttack;
                        informe.AppendLine(string.Format("{0} secundario: animación '{1}', tipo {2}, ángulo {3}, alcance {4}",
                            go.name, secundario.m_attackAnimation, secundario.m_attackType, secundario.m_attackAngle, secundario.m_attackRange));
                    }
                }
            }
            // Uses Append rather than AppendLine because this is the last line of the report.
            informe.Append("Tensados de las armas del juego: " + string.Join("; ", vistos));
            return informe.ToString();
        }

        /// <summary>Muestra si la hoja va cargada al máximo y, al ponerse, el destello propio.</summary>
        private static void PonerVisual(Player jugador, bool cargado)
        {
            // Acts only on a change, so the ZDO write and the flash happen once per transition;
            // _visualCargado mirrors the value last written.
            if (cargado == _visualCargado)
            {
                return;
            }
            ZNetView znv = jugador.GetComponent<ZNetView>();
            // Returning before _visualCargado is updated means the change is tried again on the
            // next frame once the ZNetView is valid.
            if (znv == null || !znv.IsValid())
            {
                return;
            }
            _visualCargado = cargado;
            znv.GetZDO().Set(EfectosLegendaria.ZdoGramCargado, cargado);
            if (cargado)
            {
                Registro.Depurar("Gram: carga completa.");
                // The full-charge flash is spawned only on the transition to full, at the right
                // hand.
                Fx.Todos("Gram_CargaMaxima", Mano(jugador), Quaternion.identity, znv, 1f, Id);
            }
        }

        private static bool _visualCargado;

        /// <summary>
        /// Publica en el ZDO del jugador el nivel de la carga, de 0 a 1, para que los demás
        /// jugadores vean el tensado del golpe.
        /// </summary>
        private static void SincronizarCarga(Player jugador)
        {
            ZNetView znv = jugador.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid())
            {
                return;
            }
            // Publishes 0 when Gram is not in hand or the player is dead, so remote players see
            // the tension drop.
            float carga = Legendaria.EtapaDe(jugador.GetCurrentWeapon(), Id) != 0 && !jugador.IsDead() ? Carga : 0f;
            ZDO zdo = znv.GetZDO();
            float dicho = zdo.GetFloat(EfectosLegendaria.ZdoGramCarga, 0f);
            // Writes only when the value moved by more than 0.04, crossed zero or just reached
            // full. For example, a stored 0.50 is kept for 0.53 but replaced by 0.55, and a stored
            // 0.98 is still replaced when the charge reaches 1.0.
            if (Mathf.Abs(carga - dicho) > 0.04f || (carga == 0f) != (dicho == 0f) || carga >= 1f && dicho < 1f)
            {
                zdo.Set(EfectosLegendaria.ZdoGramCarga, carga);
            }
        }

        /// <summary>
        /// Posición de la mano derecha del jugador (o su centro), donde nacen los efectos de la
        /// carga completa y del parry.
        /// </summary>
        private static Vector3 Mano(Player jugador)
        {
            VisEquipment vis = jugador.GetComponent<VisEquipment>();
            if (vis != null && vis.m_rightHand != null)
            {
                return vis.m_rightHand.position;
            }
            return jugador.GetCenterPoint();
        }

        /// <summary>
        /// Onda de choque: daña y empuja a los enemigos que el jugador tiene delante dentro del radio.
        /// </summary>
        private static void Onda(Player jugador, ItemDrop.ItemData arma, ConfigReliquias.ConfigArma c)
        {
            // The origin is the player's feet and the facing is flattened onto the horizontal
            // plane, so slopes and camera pitch do not tilt the cone.
            Vector3 origen = jugador.transform.position;
            float radio = c.OndaRadio.Value;
            Vector3 delante = Vector3.ProjectOnPlane(jugador.transform.forward, Vector3.up).normalized;
            // The visual is placed 1.2 m in front, facing forward, and scaled by the effect
            // setting.
            Fx.Todos("Gram_Onda", origen + delante * 1.2f, Quaternion.LookRotation(delante), null, Efectos.Fx.GramOndaEscala.Value, Id);
            int cuantos = 0;
            foreach (Character otro in Character.GetAllCharacters())
            {
                if (otro == null || otro == jugador || otro.IsDead())
                {
                    continue;
                }
                // Only horizontal distance counts, so height differences do not take targets out
                // of range.
                Vector3 hacia = otro.transform.position - origen;
                hacia.y = 0f;
                if (hacia.magnitude > radio)
                {
                    continue;
                }
                if (!BaseAI.IsEnemy(jugador, otro))
                {
                    continue;
                }
                // Cone test against half the configured angle; for example, OndaAngulo 120 accepts
                // targets within 60° of forward. Targets closer than 0.1 m skip the angle test and
                // are always hit.
                if (hacia.sqrMagnitude > 0.01f && Vector3.Angle(delante, hacia) > c.OndaAngulo.Value * 0.5f)
                {
                    continue;
                }
                HitData hit = new HitData();
                // Damage starts from the held weapon's damage and is scaled by OndaDano.
                hit.m_damage = arma.GetDamage();
                hit.m_damage.Modify(c.OndaDano.Value);
                hit.m_pushForce = c.OndaEmpuje.Value;
                // A stagger multiplier of 100 pushes the target into a stagger. Bosses get 1
                // instead unless OndaDerribaJefes is enabled.
                hit.m_staggerMultiplier = otro.IsBoss() && !c.OndaDerribaJefes.Value ? 1f : 100f;
                // Falls back to the player's facing when the target is almost exactly at the
                // origin, to avoid normalizing a zero vector.
                hit.m_dir = hacia.sqrMagnitude > 0.0001f ? hacia.normalized : jugador.transform.forward;
                hit.m_point = otro.GetCenterPoint();
                hit.m_skill = Skills.SkillType.Swords;
                // The shockwave gives no skill experience and cannot be blocked or dodged.
                hit.m_skillRaiseAmount = 0f;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.SetAttacker(jugador);
                otro.Damage(hit);
                cuantos++;
            }
            Registro.Depurar(string.Format("Gram: onda de choque (radio {0:0.#} m, {1:0}° delante) alcanza a {2} enemigo(s).",
                radio, c.OndaAngulo.Value, cuantos));
        }

        /// <summary>
        /// Shared charge state. _cargando marks a charge in progress, started at _inicioCarga.
        /// _esperarSoltar blocks a new charge until the button is released. _soltarHasta is the end
        /// of the release retry window, with -1 meaning none. _lanzando marks the plugin's own
        /// StartAttack call. The last three fields tie a released attack to its one-time melee
        /// effects.
        /// </summary>
        private static bool _cargando;
        private static float _inicioCarga;
        private static bool _esperarSoltar;
        private static float _soltarHasta = -1f;
        private static bool _lanzando;
        private static Attack _ataqueCargado;
        private static float _cargaAtaque;
        private static bool _ondaHecha;

        /// <summary>
        /// Harmony field references and a method delegate that give access to the game's non-public
        /// hold flag, current attack, block timer, current blocker and animation syncer.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, bool> SecundarioPulsado = AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttackHold");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> AtaqueActual = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

        private static readonly AccessTools.FieldRef<Humanoid, float> TiempoBloqueo = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
        private static readonly Func<Humanoid, ItemDrop.ItemData> Bloqueador = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));
        /// <summary>Sincronizador de animaciones del personaje.</summary>
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Animacion = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        /// <summary>
        /// Name of the animator bool currently set to true by PonerAnimacion, so it can be turned
        /// off when the desired animation changes.
        /// </summary>
        private static string _animActiva = "";

        /// <summary>
        /// Con Gram en la mano, el ataque secundario no ataca: empieza la carga. Un ataque normal
        /// la cancela.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Humanoid_StartAttack
        {
            /// <summary>
            /// Passes through the plugin's own release call, primary attacks and other characters.
            /// With Gram in hand, a secondary attack never reaches the game: it is skipped with a
            /// false result.
            /// </summary>
            private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                try
                {
                    if (_lanzando || !secondaryAttack || __instance != Player.m_localPlayer)
                    {
                        return true;
                    }
                    Player jugador = (Player)__instance;
                    if (Legendaria.EtapaDe(jugador.GetCurrentWeapon(), Id) == 0)
                    {
                        return true;
                    }
                    // A charge starts only while the button is held, no release is pending, no
                    // charge is running and no retry window is open. Otherwise the press is simply
                    // swallowed.
                    if (SecundarioPulsado(jugador) && !_esperarSoltar && !_cargando && _soltarHasta < 0f)
                    {
                        _cargando = true;
                        _inicioCarga = Time.time;
                        Registro.Depurar("Gram: empieza la carga.");
                    }
                    __result = false;
                    return false;
                }
                catch (Exception e)
                {
                    Registro.Error(string.Format("Carga de Gram: {0}", e));
                    // On any error the original StartAttack runs, so the weapon still attacks
                    // normally.
                    return true;
                }
            }

            private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
            {
                // A successful primary attack by the local player, while a charge or a retry
                // window is active, cancels it and requires the secondary button to be released
                // before charging again.
                if (__result && !secondaryAttack && !_lanzando && __instance == Player.m_localPlayer
                    && (_cargando || _soltarHasta > 0f))
                {
                    Cancelar("ataque normal", true);
                }
            }
        }

        /// <summary>
        /// Cada fotograma: cancela, suelta o mantiene la carga, y sincroniza el aspecto y la
        /// animación de la hoja.
        /// </summary>
        [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
        private static class Player_PlayerAttackInput
        {
            private static void Postfix(Player __instance)
            {
                try
                {
                    if (__instance != Player.m_localPlayer)
                    {
                        return;
                    }
                    Player jugador = __instance;
                    bool pulsado = SecundarioPulsado(jugador);
                    if (!pulsado)
                    {
                        // Releasing the button is the only thing that clears the wait-for-release
                        // flag set by Cancelar or a successful release.
                        _esperarSoltar = false;
                    }
                    // Without Gram in hand, or when dead, everything is reset, including the parry
                    // window. The visual, ZDO and animation updates still run so the cleared state
                    // is shown.
                    if (Legendaria.EtapaDe(jugador.GetCurrentWeapon(), Id) == 0 || jugador.IsDead())
                    {
                        Cancelar("sin Gram en la mano", false);
                        _parryHasta = -1f;
                        PonerVisual(jugador, false);
                        SincronizarCarga(jugador);
                        PonerAnimacion(jugador);
                        return;
                    }
                    // Dodging or being staggered cancels a charge or a pending release. Passing
                    // pulsado means a button that is still held must be released first.
                    if ((_cargando || _soltarHasta > 0f) && (jugador.InDodge() || jugador.IsStaggering()))
                    {
                        Cancelar("esquiva o aturdimiento", pulsado);
                    }
                    // Letting go of the button opens a 0.6 s window. Soltar is tried on this frame
                    // and then on each following frame until it succeeds or the window passes.
                    if (_cargando && !pulsado && _soltarHasta < 0f)
                    {
                        _soltarHasta = Time.time + MargenSoltar; // margen para reintentar el golpe
                    }
                    if (_soltarHasta > 0f)
                    {
                        if (Soltar(jugador))
                        {
                            _soltarHasta = -1f;
                            // After a successful release, a button that is still held must be let
                            // go before StartAttack can begin another charge.
                            _esperarSoltar = pulsado; // hay que soltar el botón antes de otra carga
                        }
                        else if (Time.time > _soltarHasta)
                        {
                            Cancelar("no se pudo atacar al soltar", pulsado);
                        }
                    }
                    // Visual, sync and animation updates run after the state changes above, so
                    // they reflect this frame's outcome.
                    PonerVisual(jugador, Carga >= 1f);
                    SincronizarCarga(jugador);
                    PonerAnimacion(jugador);
                }
                catch (Exception e)
                {
                    Registro.Error(string.Format("Carga de Gram: {0}", e));
                }
            }
        }

        /// <summary>Mientras se carga, el personaje se mueve más despacio.</summary>
        [HarmonyPatch(typeof(Humanoid), "GetAttackSpeedFactorMovement")]
        private static class Humanoid_GetAttackSpeedFactorMovement
        {
            private static void Postfix(Humanoid __instance, ref float __result)
            {
                if (_cargando && __instance == Player.m_localPlayer)
                {
                    // Scales the movement factor while attacking by CargaVelocidad for as long as
                    // the local player is charging.
                    __result *= C.CargaVelocidad.Value;
                }
            }
        }

        /// <summary>Mientras se carga, no se puede correr.</summary>
        [HarmonyPatch(typeof(Player), "CheckRun")]
        private static class Player_CheckRun
        {
            private static bool Prefix(Player __instance, ref bool __result)
            {
                if (_cargando && __instance == Player.m_localPlayer)
                {
                    __result = false;
                    // Skipping the original CheckRun with a false result keeps the player from
                    // running while charging.
                    return false;
                }
                return true;
            }
        }

        /// <summary>Mientras se carga, el personaje mira siempre hacia donde apunta la cámara.</summary>
        [HarmonyPatch(typeof(Player), "AlwaysRotateCamera")]
        private static class Player_AlwaysRotateCamera
        {
            private static void Postfix(Player __instance, ref bool __result)
            {
                if (_cargando && __instance == Player.m_localPlayer)
                {
                    __result = true;
                }
            }
        }

        /// <summary>Pone la animación de cargar y, con ella, el nivel del tensado si lo tiene.</summary>
        private static void PonerAnimacion(Player jugador)
        {
            ZSyncAnimation zanim = Animacion(jugador);
            if (zanim == null)
            {
                return;
            }
            // The animation plays only while actually charging; a full charge that comes only from
            // a parry shows no charge animation.
            string deseada = _cargando ? AnimacionDeseada : "";
            if (deseada != _animActiva)
            {
                // Turning the previous bool off before setting the new one keeps at most one of
                // these bools true.
                if (_animActiva.Length > 0)
                {
                    zanim.SetBool(_animActiva, false);
                }
                if (deseada.Length > 0)
                {
                    zanim.SetBool(deseada, true);
                }
                _animActiva = deseada;
            }
            if (_animActiva.Length > 0)
            {
                // drawpercent follows the charge each frame, for example 0.5 halfway through
                // CargaTiempo.
                zanim.SetFloat("drawpercent", Carga);
            }
        }

        /// <summary>
        /// Al golpear con el ataque cargado crea el tajo, el destello y, si la etapa y la carga
        /// lo permiten, la onda de choque.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static class Attack_DoMeleeAttack
        {
            private static void Postfix(Attack __instance)
            {
                try
                {
                    // Acts only for the Attack stored by Soltar, and only once per release.
                    if (__instance != _ataqueCargado || _ondaHecha)
                    {
                        return;
                    }
                    // The flag is set before anything else, so an exception further down cannot
                    // make the effects fire a second time.
                    _ondaHecha = true;
                    Player jugador = Player.m_localPlayer;
                    if (jugador == null)
                    {
                        return;
                    }
                    TajoGram.Crear(jugador, __instance.m_attackAngle, __instance.m_attackRange, _cargaAtaque);
                    Vector3 delante = Vector3.ProjectOnPlane(jugador.transform.forward, Vector3.up).normalized;
                    // Releases with less than 0.25 charge still get the slash but not the
                    // Gram_Soltar flash.
                    if (_cargaAtaque >= VentanaParry)
                    {
                        Fx.Todos("Gram_Soltar", jugador.transform.position + delante * 1.5f + Vector3.up * 0.5f, Quaternion.identity, null, 1f, Id);
                    }
                    ItemDrop.ItemData arma = jugador.GetCurrentWeapon();
                    int etapa = Legendaria.EtapaDe(arma, Id);
                    ConfigReliquias.ConfigArma c = C;
                    // The shockwave needs Gram still in hand at stage EtapaOnda or higher and a
                    // released charge of at least OndaCargaMinima.
                    if (etapa == 0 || etapa < c.EtapaOnda.Value || _cargaAtaque < c.OndaCargaMinima.Value)
                    {
                        return;
                    }
                    Onda(jugador, arma, c);
                }
                catch (Exception e)
                {
                    Registro.Error(string.Format("Onda de choque de Gram: {0}", e));
                }
            }
        }

        /// <summary>
        /// Parry perfecto: un bloqueo a tiempo (menos de 0,25 s) con Gram en etapa suficiente
        /// deja la carga completa durante un rato.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class Humanoid_BlockAttack
        {
            /// <summary>
            /// Decides before the original BlockAttack runs and hands the result to the postfix
            /// through __state, which is false on every early exit or error.
            /// </summary>
            private static void Prefix(Humanoid __instance, out bool __state)
            {
                __state = false;
                try
                {
                    if (__instance != Player.m_localPlayer)
                    {
                        return;
                    }
                    ItemDrop.ItemData escudo = Bloqueador(__instance);
                    // Only a blocker whose timed-block bonus is above 1 can trigger a perfect
                    // parry.
                    if (escudo == null || escudo.m_shared.m_timedBlockBonus <= 1f)
                    {
                        return;
                    }
                    // The blocking item itself must be Gram at stage EtapaParry or higher.
                    int etapa = Legendaria.EtapaDe(escudo, Id);
                    if (etapa == 0 || etapa < C.EtapaParry.Value)
                    {
                        return;
                    }
                    float tiempo = TiempoBloqueo(__instance);
                    // A perfect parry means the block timer is non-negative and below 0.25 s.
                    __state = tiempo >= 0f && tiempo < VentanaParry;
                }
                catch (Exception e)
                {
                    Registro.Error(string.Format("Parry de Gram: {0}", e));
                }
            }

            private static void Postfix(Humanoid __instance, Character attacker, bool __result, bool __state)
            {
                // The charge is granted only if the block succeeded against a real attacker and
                // left the player neither staggering nor out of stamina.
                if (!__state || !__result || attacker == null || __instance.IsStaggering() || !__instance.HaveStamina(0f))
                {
                    return;
                }
                DarCargaParry();
                ZNetView znv = __instance.GetComponent<ZNetView>();
                // The cast to Player holds here because __state can only be true for the local
                // player.
                Fx.Todos("Gram_Parry", Mano((Player)__instance), Quaternion.identity, znv, 1f, Id);
                Registro.Depurar(string.Format("Gram: parry perfecto contra {0}; carga completa durante {1:0.#} s.",
                    attacker.m_name, C.ParryDuracion.Value));
            }
        }
    }
}
