using System;
using RelicsOfAsgard.Configuracion;
using UnityEngine;

namespace RelicsOfAsgard.Mecanicas
{
    /// <summary>
    /// El hielo de Hrímnir: la criatura no se mueve mientras dura (un jefe solo se ralentiza). Al
    /// acabar, si sigue viva, recibe el daño de romperse el hielo y una explosión de escarcha alcanza
    /// a las criaturas cercanas.
    /// </summary>
    internal class CongeladoSE : StatusEffect
    {
        internal static bool Congelado(Character c)
        {
            ZNetView nv = c == null ? null : c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || ZNet.instance == null)
            {
                return false;
            }
            long hasta = nv.GetZDO().GetLong(ZdoHasta, 0L);
            // Zero means no ice. The end is an absolute network time, so a stale value stops
            // counting once that time passes.
            return hasta > 0L && ZNet.instance.GetTime().Ticks < hasta;
        }

        /// <summary>ZDO del final del hielo, para que cualquier máquina sepa si
        /// la criatura está congelada.</summary>
        internal static readonly int ZdoHasta = "roa_congelado_hasta".GetStableHashCode();

        private int _etapa;
        private float _danio;
        private bool _jefe;

        /// <summary>
        /// itemLevel carries the stage, clamped to 1–5, and skillLevel carries the throw's damage,
        /// both as passed by LanzadaHrimnir.Congelar.
        /// </summary>
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            _etapa = Mathf.Clamp(itemLevel, 1, Armas.DefinicionArma.NumEtapas);
            _danio = skillLevel;
            _jefe = m_character != null && m_character.IsBoss();
            // Duration comes from the stage's config, defaulting to 1.5 s and never below 0.1 s.
            m_ttl = Mathf.Max(0.1f, ConfigReliquias.PorEtapa(Hrimnir.C.CongelarDuracion, _etapa, 1.5f));

            // El hielo va por ZDO para que se vea en cualquier máquina.
            // Solo lo pone quien manda sobre la criatura.
            ZNetView nv = m_character != null ? m_character.GetComponent<ZNetView>() : null;
            // Bosses are never marked, so Congelado is always false for them.
            if (!_jefe && nv != null && nv.IsValid() && nv.IsOwner() && ZNet.instance != null)
            {
                // Example: 3 s of ice adds 30,000,000 ticks to the current network time.
                nv.GetZDO().Set(ZdoHasta, ZNet.instance.GetTime().Ticks + (long)(m_ttl * TimeSpan.TicksPerSecond));
            }
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Non-bosses stop fully; bosses are multiplied by JefesVelocidad.
            speed *= _jefe ? Hrimnir.C.JefesVelocidad.Value : 0f;
        }

        public override void Stop()
        {
            base.Stop();
            try
            {
                Character c = m_character;
                if (c == null)
                {
                    return;
                }
                ZNetView nv = c.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.IsOwner())
                {
                    // Cleared before the boss and death checks, so the mark goes away whatever the
                    // outcome.
                    nv.GetZDO().Set(ZdoHasta, 0L);
                }

                if (_jefe || c.IsDead())
                {
                    return; // ni con jefes ni al morir revienta nada
                }

                var cf = Hrimnir.C;
                Hrimnir.DanoHielo(c, _danio * ConfigReliquias.PorEtapa(cf.RomperDano, _etapa, 0f));

                float radio = ConfigReliquias.PorEtapa(cf.ExplosionRadio, _etapa, 0f);
                if (radio <= 0f)
                {
                    return;
                }
                float dano = _danio * ConfigReliquias.PorEtapa(cf.ExplosionDano, _etapa, 0f);
                int tocados = 0;
                foreach (Character otro in Character.GetAllCharacters())
                {
                    // Hits every other living creature in range except players and tamed ones,
                    // with no enemy check against the thrower.
                    if (otro == null || otro == c || otro.IsDead() || otro.IsPlayer() || otro.IsTamed())
                    {
                        continue;
                    }
                    if (Vector3.Distance(otro.transform.position, c.transform.position) > radio)
                    {
                        continue;
                    }
                    Hrimnir.DanoHielo(otro, dano);
                    otro.GetSEMan().AddStatusEffect(Hrimnir.HashEscarcha, resetTime: true);
                    tocados++;
                }
                Registro.Depurar($"Hrímnir: el hielo de {c.m_name} se rompe; explosión de escarcha ({radio:0.#} m) a {tocados} enemigo(s).");
            }
            catch (Exception e)
            {
                Registro.Error($"Hielo de Hrímnir: {e}");
            }
        }
    }

    /// <summary>Lo que queda cuando el hielo se rompe: ir lento.</summary>
    internal class EscarchaSE : StatusEffect
    {
        public override void Setup(Character character)
        {
            m_ttl = Hrimnir.C.EscarchaDuracion.Value;
            base.Setup(character);
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed *= Hrimnir.C.EscarchaVelocidad.Value;
        }
    }
}
