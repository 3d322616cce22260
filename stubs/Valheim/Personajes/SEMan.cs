// Stand-in for Valheim's SEMan: the status effects on one character. Adding one clones the
// ObjectDB template (or the given instance); the character's physics step ticks them and stops and
// removes the finished ones; its movement step lets them modify the speed.
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
	private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
	private readonly Character m_character;

	public SEMan(Character character, ZNetView nview) => m_character = character;

	/// <summary>Adds the ObjectDB effect of that name hash; one already there is only reset (with
	/// resetTime) and null is returned.</summary>
	public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
	{
		if (nameHash == 0) return null;
		if (Reset(GetStatusEffect(nameHash), resetTime, itemLevel, skillLevel)) return null;
		StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
		return template != null ? AddStatusEffect(template, false, itemLevel, skillLevel) : null;
	}

	public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
	{
		if (statusEffect == null || Reset(GetStatusEffect(statusEffect.NameHash()), resetTime, itemLevel, skillLevel)) return null;
		StatusEffect se = statusEffect.Clone();
		m_statusEffects.Add(se);
		se.Setup(m_character);
		se.SetLevel(itemLevel, skillLevel);
		return se;
	}

	private static bool Reset(StatusEffect have, bool resetTime, int itemLevel, float skillLevel)
	{
		if (have == null) return false;
		if (resetTime)
		{
			have.ResetTime();
			have.SetLevel(itemLevel, skillLevel);
		}
		return true;
	}

	public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);
	public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

	public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
	{
		if (se == null || !m_statusEffects.Contains(se)) return false;
		se.Stop();
		m_statusEffects.Remove(se);
		return true;
	}

	/// <summary>Ticks every effect, then stops and removes those that are done.</summary>
	public void Update(float dt)
	{
		List<StatusEffect> done = new List<StatusEffect>();
		foreach (StatusEffect se in m_statusEffects.ToArray())
		{
			se.UpdateStatusEffect(dt);
			if (se.IsDone()) done.Add(se);
		}
		foreach (StatusEffect se in done) RemoveStatusEffect(se);
	}

	public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
	{
		float baseSpeed = speed;
		foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
	}
}
