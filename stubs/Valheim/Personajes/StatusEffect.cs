// Stand-in for Valheim's StatusEffect: a timed effect on a character. Its SEMan clones it from the
// template, sets it up, ticks its time and stops it when its ttl has run out.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
	public string m_name = "";
	/// <summary>Lifetime in seconds; 0 or less lasts until removed.</summary>
	public float m_ttl;

	protected Character m_character;
	protected float m_time;
	private int m_nameHash;

	public int NameHash() => m_nameHash != 0 ? m_nameHash : (m_nameHash = name.GetStableHashCode());
	public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
	public virtual void Setup(Character character) => m_character = character;
	public virtual void SetLevel(int itemLevel, float skillLevel) { }
	public virtual void UpdateStatusEffect(float dt) => m_time += dt;
	public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
	public virtual void Stop() { }
	public void ResetTime() => m_time = 0f;
	/// <summary>Called on each movement step of the character that carries it.</summary>
	public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
}
