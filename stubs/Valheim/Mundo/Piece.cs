// Stand-in for Valheim's Piece (a buildable piece) and its Requirement (one material of a cost).
using System;
using UnityEngine;

public class Piece : MonoBehaviour
{
	[Serializable]
	public class Requirement
	{
		public ItemDrop m_resItem;
		public int m_amount = 1;
		public int m_amountPerLevel = 1;

		// Level 1 asks for m_amount; each upgrade to a level asks for m_amountPerLevel per level above the first.
		public int GetAmount(int qualityLevel)
		{
			if (qualityLevel <= 1)
			{
				return m_amount;
			}
			return (qualityLevel - 1) * m_amountPerLevel;
		}
	}

	public string m_name = "";
}
