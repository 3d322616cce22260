// Stand-in for Valheim's TerrainModifier: how a piece or location shapes and paints the ground
// around it. No terrain here: the settings are kept as data.
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
	public enum PaintType
	{
		ClearVegetation = 4
	}

	public bool m_playerModifiction;
	public bool m_level;
	public float m_levelRadius = 2f;
	public bool m_square = true;
	public bool m_smooth;
	public float m_smoothRadius = 2f;
	public float m_smoothPower = 3f;
	public bool m_paintCleared = true;
	public bool m_paintHeightCheck;
	public PaintType m_paintType;
	public float m_paintRadius = 2f;
}
