// Stand-in for Valheim's WorldGenerator and Heightmap.Biome: a plain made-up world, not the game's
// generator. Meadows cover the land within MeadowsRadius of the centre, gently rolling some metres
// above the sea; the Black Forest rings them, higher and hillier; past the land lies the ocean.
using UnityEngine;

public class WorldGenerator
{
	public static WorldGenerator instance;

	private const float MeadowsRadius = 1000f;
	private const float LandRadius = 5000f;

	private readonly int m_seed;

	private WorldGenerator(int seed)
	{
		m_seed = seed;
	}

	public static void Initialize(int seed)
	{
		instance = new WorldGenerator(seed);
	}

	public int GetSeed() => m_seed;

	public Heightmap.Biome GetBiome(float wx, float wy)
	{
		float d = new Vector2(wx, wy).magnitude;
		if (d < MeadowsRadius)
		{
			return Heightmap.Biome.Meadows;
		}
		return d < LandRadius ? Heightmap.Biome.BlackForest : Heightmap.Biome.Ocean;
	}

	// Height above the world's zero; the sea is at ZoneSystem.m_waterLevel (30 m).
	public float GetHeight(float wx, float wy)
	{
		switch (GetBiome(wx, wy))
		{
			case Heightmap.Biome.Meadows:
				return 38f + 4f * Mathf.Sin(wx / 150f) * Mathf.Cos(wy / 150f);
			case Heightmap.Biome.BlackForest:
				return 46f + 10f * Mathf.Sin(wx / 90f) * Mathf.Cos(wy / 110f);
			default:
				return 10f;
		}
	}
}

public class Heightmap : MonoBehaviour
{
	public enum Biome
	{
		Meadows = 1,
		BlackForest = 8,
		Ocean = 256
	}
}
