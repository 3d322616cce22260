// Stand-in for Valheim's BaseAI: only the rule of who is whose enemy (no creature behaviour).
using UnityEngine;

public class BaseAI : MonoBehaviour
{
	/// <summary>Characters of one faction are friends; tamed creatures are friends of players and of
	/// each other; any other pair is hostile.</summary>
	public static bool IsEnemy(Character a, Character b)
	{
		if (a == null || b == null || a == b) return false;
		if (a.IsTamed() || b.IsTamed())
		{
			if (a.IsTamed() && b.IsTamed()) return false;
			return (a.IsTamed() ? b : a).GetFaction() != Character.Faction.Players;
		}
		return a.GetFaction() != b.GetFaction();
	}
}
