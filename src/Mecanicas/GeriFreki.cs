using UnityEngine;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx;
using Jotunn.Utils;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using RelicsOfAsgard.Configuracion;
using RelicsOfAsgard.Armas;
using RelicsOfAsgard.Efectos;
namespace RelicsOfAsgard.Mecanicas;

/// <summary>
/// Geri y Freki: cada golpe empuñándola acelera el siguiente hasta el máximo configurado y el
/// sangrado se acumula por cargas.
/// </summary>
static class GeriFreki
{
    /// <summary>
    /// Key under which this weapon's settings are stored in ConfigReliquias.Armas and against which
    /// held items are matched.
    /// </summary>
    const string Id = "GeriFreki";

    /// <summary>
    /// The attack last counted for the chain. A swing that hits several targets uses the same
    /// Attack object, so it adds only one hit.
    /// </summary>
    static Attack _ultimoAtaqueContado;
    /// <summary>
    /// The chain length is never cleared when a hit lands. Bonificacion clears it when it is next
    /// asked, after the window has passed or the weapon is no longer held.
    /// </summary>
    static int _golpes;

    static ConfigReliquias.ConfigArma C => ConfigReliquias.Armas[Id];

    /// <summary>Etapa (1..6) según la mano que la empuña, o 0 si no es ella.</summary>
    static int EtapaEquipada(Player p)
    {
        // The right hand is checked first. The left hand counts only when the right-hand item is
        // not this weapon.
        int etapa = Legendaria.EtapaEquipada(p, Id, ZDOVars.s_rightItem);
        return etapa > 0 ? etapa : Legendaria.EtapaEquipada(p, Id, ZDOVars.s_leftItem);
    }

    /// <summary>Fracción actual de la bonificación de ataque y velocidad (0 a VelocidadMaxima).</summary>
    public static float Bonificacion()
    {
        Player j = Player.m_localPlayer;

        if (j == null || _golpes == 0)
        {
            return 0f;
        }

        // Letting the window lapse or switching weapons drops the whole chain at once, not one hit
        // at a time.
        if (Time.time - _ultimoGolpe > C.VelocidadVentana.Value
            || Legendaria.EtapaDe(j.GetCurrentWeapon(), Id) == 0)
        {
            _golpes = 0;

            return 0f;
        }

        // With 0.1 per hit and a cap of 0.5, three hits give 0.3 and seven hits still give 0.5.
        return Mathf.Min(C.VelocidadMaxima.Value, _golpes * C.VelocidadPorGolpe.Value);
    }

    /// <summary>Nivel de ferocidad: 1 a 3 según la bonificación de velocidad, y 4 con la
    /// bonificación al máximo. <see cref="FerocidadForzada"/> lo fija para las pruebas.</summary>
    public static int NivelFerocidad()
    {
        if (FerocidadForzada >= 0)
        {
            return FerocidadForzada;
        }

        float b = Bonificacion();
        float max = C.VelocidadMaxima.Value;

        if (b <= 0f || max <= 0f)
        {
            return 0;
        }

        // A small tolerance lets a float sum that falls just short of the cap still count as full.
        if (b >= max - 0.0001f)
        {
            return 4;
        }

        // The small offset keeps exact quarter points on the lower level. With a cap of 0.5, b =
        // 0.25 gives level 2 and b = 0.26 gives level 3. Level 4 is only returned above, so the
        // clamp stops at 3.
        return Mathf.Clamp(Mathf.CeilToInt((b / max) * 4f - 0.0001f), 1, 3);
    }

    /// <summary>Cargas y segundos restantes del sangrado de un personaje; true si sangra.</summary>
    public static bool SangradoDe(Character c, out int cargas, out float restante)
    {
        Sangrado s = c != null ? c.GetComponent<Sangrado>() : null;
        cargas = s != null ? s.Cargas : 0;
        restante = s != null ? s.Restante : 0f;
        return cargas > 0;
    }

    /// <summary>
    /// The private field is bound by name when the type is first used, so renaming it in the game
    /// breaks this class.
    /// </summary>
    static readonly AccessTools.FieldRef<Humanoid, Attack> AtaqueActual = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

    static float _ultimoGolpe = -100f;

    /// <summary>Solo pruebas: nivel de ferocidad forzado, -1 para el valor real.</summary>
    public static int FerocidadForzada = -1;

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class Character_RPC_Damage
    {
        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (__instance == null || __instance.IsPlayer() || hit == null)
                {
                    return;
                }

                // Solo los golpes de cuchillo cuentan.
                if (hit.m_skill != Skills.SkillType.Knives)
                {
                    return;
                }

                // Solo el cuerpo que manda encola sobre él.
                ZNetView nview = __instance.GetComponent<ZNetView>();

                // Only the owner of the target adds stacks. This matches Sangrado.Update, which
                // deals ticks only while it owns the target.
                if (nview == null || !nview.IsValid() || !nview.IsOwner())
                {
                    return;
                }

                if (__instance.IsDead() || __instance.GetHealth() <= 0f)
                {
                    return;
                }

                Player atacante = hit.GetAttacker() as Player;

                if (atacante == null || EtapaEquipada(atacante) == 0)
                {
                    return;
                }

                HitData.DamageTypes d = hit.m_damage;
                // Chop and pickaxe damage are removed so they never feed the bleed.
                d.m_chop = 0f;
                d.m_pickaxe = 0f;
                // On bosses each stack is scaled again. For example, 0.2 per stack with a boss
                // factor of 0.5 gives 0.1 of the hit per stack.
                float carga = C.SangradoPorCarga.Value * (__instance.IsBoss() ? C.SangradoJefes.Value : 1f);

                // A rate of zero or below turns the bleed off without adding the component.
                if (carga <= 0f)
                {
                    return;
                }

                d.Modify(carga);

                (__instance.GetComponent<Sangrado>() ?? __instance.gameObject.AddComponent<Sangrado>())
                    .Añadir(d, hit.m_attacker);
            }
            catch (System.Exception e)
            {
                Registro.Error("Sangrado de Geri y Freki: " + e);
            }
        }
    }

    /// <summary>
    /// Sangrado: cada golpe de Geri y Freki empuñada añade una carga (hasta el máximo), las cargas
    /// caducan a la vez y cada golpe nuevo renueva la duración de todas.
    /// </summary>
    internal class Sangrado : MonoBehaviour
    {
        /// <summary>
        /// The stack count is published so other clients can read it from the ZDO.
        /// </summary>
        internal static readonly int ZdoCargas = "roa_sangrado_cargas".GetStableHashCode();

        const float Intervalo = 0.5f;

        readonly List<Carga> _cargas = new List<Carga>();

        float _fin;
        float _siguiente;
        ZDOID _atacante;
        Character _personaje;
        ZNetView _nview;

        /// <summary>Cargas vivas del sangrado.</summary>
        public int Cargas => _cargas.Count;

        /// <summary>Segundos que le quedan al sangrado.</summary>
        public float Restante => Mathf.Max(0f, _fin - Time.time);

        void Awake()
        {
            _personaje = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
        }

        void Publicar()
        {
            // The count is written only when it changes, so the ZDO is not rewritten every frame.
            // It is written after losing ownership too, so the dropped stacks are not left showing.
            if (_nview != null && _nview.IsValid()
                && _nview.GetZDO().GetInt(ZdoCargas, 0) != _cargas.Count)
            {
                _nview.GetZDO().Set(ZdoCargas, _cargas.Count);
            }
        }

        class Carga
        {
            public HitData.DamageTypes Total;
        }

        /// <summary>Añade una carga y renueva la duración de toda la sangría.</summary>
        public void Añadir(HitData.DamageTypes danio, ZDOID atacante)
        {
            // Only the first stack starts the tick clock. Later stacks keep the current rhythm.
            if (_cargas.Count == 0)
            {
                _siguiente = Time.time + Intervalo;
            }
            // At the cap a hit adds no stack, but it still renews the duration and the credited
            // attacker.
            if (_cargas.Count < C.SangradoCargasMax.Value)
            {
                _cargas.Add(new Carga { Total = danio });
            }
            _fin = Time.time + C.SangradoDuracion.Value;
            _atacante = atacante;
            Publicar();
            Registro.Depurar($"Geri y Freki: {_personaje.m_name} sangra con {_cargas.Count} cargas ({C.SangradoDuracion.Value} s).");
        }

        void Update()
        {
            if (_cargas.Count == 0)
            {
                return;
            }

            // Losing ownership or death drops every stack at once.
            if (_personaje == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner()
                || _personaje.IsDead())
            {
                _cargas.Clear();
                Publicar();

                return;
            }

            if (Time.time > _fin && _siguiente > _fin)
            {
                _cargas.Clear();
                Publicar();

                return;
            }

            if (Time.time < _siguiente)
            {
                return;
            }

            // Adding to the previous due time keeps the half-second cadence. After a stall, the
            // late ticks are paid one per frame.
            _siguiente += Intervalo;

            var total = new HitData.DamageTypes();

            foreach (var c in _cargas)
            {
                total.Add(c.Total);
            }
            // Each stack spreads its total over the duration. For example, a stack of 40 over 5 s
            // gives 10 ticks of 4. Because each new hit renews the duration, a stack can deal more
            // than its total.
            total.Modify(Intervalo / C.SangradoDuracion.Value);

            if (total.GetTotalDamage() <= 0f)
            {
                return;
            }

            var hit = new HitData
            {
                m_damage = total,
                m_point = _personaje.GetCenterPoint(),
                m_attacker = _atacante,
                m_skill = Skills.SkillType.None,
                m_hitType = HitData.HitType.PlayerHit
            };

            // Ticks carry no skill, so neither the knife-only Damage patch nor RPC_Damage treats
            // them as hits. They never grow the chain or add stacks.
            _personaje.Damage(hit);
        }
    }

    /// <summary>
    /// Cuenta los golpes del jugador local con Geri y Freki: un mismo ataque solo cuenta una vez.
    /// Al alcanzar la bonificación máxima se lanza el efecto de ferocidad.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class Character_Damage
    {
        static void Prefix(Character __instance, HitData hit)
        {
            Player j = Player.m_localPlayer;

            // Only hits by the local player on characters other than players are counted.
            if (j == null || hit == null || __instance == null || __instance is Player)
            {
                return;
            }

            if (hit.m_skill != Skills.SkillType.Knives || hit.GetAttacker() != j)
            {
                return;
            }

            if (Legendaria.EtapaDe(j.GetCurrentWeapon(), Id) == 0)
            {
                return;
            }

            Attack ataque = AtaqueActual(j);

            // A null attack is never treated as a repeat, so each such hit counts.
            if (ataque != null && ataque == _ultimoAtaqueContado)
            {
                return;
            }

            _ultimoAtaqueContado = ataque;
            // The level is read before and after the increment, so the effect fires only on
            // reaching the cap and not on every later hit.
            bool yaAlMaximo = Bonificacion() >= C.VelocidadMaxima.Value - 0.0001f;
            _golpes++;
            _ultimoGolpe = Time.time;

            if (!yaAlMaximo && Bonificacion() >= C.VelocidadMaxima.Value - 0.0001f)
            {
                Fx.Todos("GeriFreki_Ferocidad", j.GetCenterPoint(), Quaternion.identity, j.GetComponent<ZNetView>(), 1f, Id);
            }

            Registro.Depurar($"Geri y Freki: {_golpes} golpes encadenados (+{Bonificacion() * 100f:0} % de velocidad).");
        }
    }

    /// <summary>
    /// Velocidad de ataque: mientras el jugador local ataca, la velocidad del animador es la que
    /// pide la animación multiplicada por la bonificación.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAnimEvent))]
    static class CharacterAnimEvent_Velocidad
    {
        static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> Animador = AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");
        static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> Personaje = AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");

        static readonly AccessTools.FieldRef<CharacterAnimEvent, float> Pausa = AccessTools.FieldRefAccess<CharacterAnimEvent, float>("m_pauseTimer");

        /// <summary>
        /// The speed the animation last asked for. It is reset to 1 outside attacks, so a stale
        /// value is not carried over.
        /// </summary>
        static float _velocidadAnimacion = 1f;

        static bool EsLocal(CharacterAnimEvent ev)
        {
            return Player.m_localPlayer != null && Personaje(ev) == Player.m_localPlayer;
        }

        [HarmonyPatch("Speed")]
        [HarmonyPostfix]
        static void Speed(CharacterAnimEvent __instance, float speedScale)
        {
            if (!EsLocal(__instance))
            {
                return;
            }

            // The requested speed is stored before the bonus is applied, so the bonus always
            // multiplies the base speed.
            _velocidadAnimacion = speedScale;
            Aplicar(__instance);
        }

        [HarmonyPatch("CustomFixedUpdate")]
        [HarmonyPostfix]
        static void FixedUpdate(CharacterAnimEvent __instance)
        {
            if (!EsLocal(__instance))
            {
                return;
            }

            if (!Player.m_localPlayer.InAttack())
            {
                _velocidadAnimacion = 1f;

                return;
            }

            Aplicar(__instance);
        }

        static void Aplicar(CharacterAnimEvent ev)
        {
            // During a pause the animator is left as it is, so the pause is not cut short.
            if (Pausa(ev) > 0f)
            {
                return;
            }

            float b = GeriFreki.Bonificacion();

            if (b <= 0f)
            {
                return;
            }

            Animator a = Animador(ev);

            // A speed below 0.01 is treated as stopped and left alone. With a base of 1.2 and a
            // bonus of 0.3 the result is 1.56.
            if (a != null && a.speed >= 0.01f)
            {
                a.speed = _velocidadAnimacion * (1f + b);
            }
        }
    }
}
