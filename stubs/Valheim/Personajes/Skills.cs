// Stand-in for Valheim's Skills: the player's skill levels (0 to 100), raised a little by each use.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
	public enum SkillType { None = 0, Swords = 1, Knives = 2, Spears = 5, Blocking = 6, Axes = 7, Bows = 8 }

	private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
	private readonly Dictionary<SkillType, float> m_accumulators = new Dictionary<SkillType, float>();

	public float GetSkillLevel(SkillType skillType) => m_levels.TryGetValue(skillType, out float level) ? level : 0f;
	/// <summary>Level as a fraction: level 50 gives 0.5.</summary>
	public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;

	/// <summary>Each use adds <paramref name="factor"/> to the skill's accumulator; the skill levels
	/// up when it reaches the next level's requirement.</summary>
	public void RaiseSkill(SkillType skillType, float factor = 1f)
	{
		float level = GetSkillLevel(skillType);
		if (skillType == SkillType.None || factor <= 0f || level >= 100f) return;
		m_accumulators.TryGetValue(skillType, out float acc);
		acc += factor;
		if (acc >= Mathf.Pow(level + 1f, 1.5f) * 0.5f + 0.5f)
		{
			m_levels[skillType] = level + 1f;
			acc = 0f;
		}
		m_accumulators[skillType] = acc;
	}
}
