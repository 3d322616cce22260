// Stand-in for Valheim's HitData: what one hit carries (damage by type, point, direction,
// attacker, skill) and its DamageTypes.
using System;
using UnityEngine;

public class HitData
{
	[Serializable]
	public struct DamageTypes
	{
		public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

		public void Add(DamageTypes o, int multiplier = 1)
		{
			m_damage += o.m_damage * multiplier; m_blunt += o.m_blunt * multiplier; m_slash += o.m_slash * multiplier;
			m_pierce += o.m_pierce * multiplier; m_chop += o.m_chop * multiplier; m_pickaxe += o.m_pickaxe * multiplier;
			m_fire += o.m_fire * multiplier; m_frost += o.m_frost * multiplier; m_lightning += o.m_lightning * multiplier;
			m_poison += o.m_poison * multiplier; m_spirit += o.m_spirit * multiplier;
		}

		public void Modify(float multiplier)
		{
			m_damage *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
			ModifyBlockable(multiplier);
		}

		internal void ModifyBlockable(float m)
		{
			m_blunt *= m; m_slash *= m; m_pierce *= m; m_fire *= m; m_frost *= m; m_lightning *= m; m_poison *= m; m_spirit *= m;
		}

		/// <summary>Damage to living things: every type but chop and pickaxe.</summary>
		public float GetTotalDamage() => m_damage + GetTotalBlockableDamage();
		public float GetTotalBlockableDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
		public float GetTotalStaggerDamage() => m_blunt + m_slash + m_pierce + m_lightning;
	}

	public enum HitType { EnemyHit = 1, PlayerHit }

	public DamageTypes m_damage;
	public bool m_dodgeable;
	public bool m_blockable;
	public bool m_ranged;
	public float m_pushForce;
	public float m_staggerMultiplier = 1f;
	public Vector3 m_point;
	public Vector3 m_dir;
	public ZDOID m_attacker = ZDOID.None;
	public Skills.SkillType m_skill;
	public float m_skillRaiseAmount = 1f;
	public HitType m_hitType;

	public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
	public bool HaveAttacker() => !m_attacker.IsNone();

	/// <summary>The attacking character, found by its ZDO among the live objects; null if gone.</summary>
	public Character GetAttacker()
	{
		GameObject go = m_attacker.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(m_attacker);
		return go != null ? go.GetComponent<Character>() : null;
	}

	public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
	public float GetTotalDamage() => m_damage.GetTotalDamage();

	/// <summary>Takes up to <paramref name="damage"/> off the blockable types, in proportion.</summary>
	public void BlockDamage(float damage)
	{
		float total = m_damage.GetTotalBlockableDamage();
		if (total > 0f) m_damage.ModifyBlockable(Mathf.Max(0f, total - damage) / total);
	}
}
