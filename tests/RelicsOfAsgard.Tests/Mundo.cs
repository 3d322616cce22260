// Test helpers: one world per test run (the plug-in, its patches and the game's singletons are
// process-wide, as in the game); each test starts with the player alone, healthy, rested and empty-handed.
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RelicsOfAsgard.Tests
{
	public abstract class EnElMundo
	{
		protected EnElMundo()
		{
			GameWorld.Start();
			foreach (Character c in Character.GetAllCharacters().ToList())
				if (c != Jugador) ZNetScene.instance.Destroy(c.gameObject);
			foreach (ItemDrop.ItemData item in Jugador.GetInventory().GetAllItems().ToList())
			{
				Jugador.UnequipItem(item, false);
				Jugador.GetInventory().RemoveItem(item);
			}
			Jugador.SetHealth(Jugador.GetMaxHealth());
			GameWorld.Frames(2);
			// Rested: every swing and block costs stamina.
			for (int i = 0; i < 200 && Jugador.GetStamina() < Jugador.m_baseStamina; i++) GameWorld.Frames(5);
		}

		protected static Player Jugador => GameWorld.Player;

		/// <summary>Runs a console line and returns what the console printed for it.</summary>
		protected static List<string> Consola(string linea)
		{
			int antes = global::Console.instance.m_chatBuffer.Count;
			GameWorld.Run(linea);
			return global::Console.instance.m_chatBuffer.Skip(antes).ToList();
		}

		/// <summary>A creature of the world, spawned in front of the player.</summary>
		protected static Character Criatura(string prefab = "Boar", float distancia = 1.5f)
		{
			Vector3 pos = Jugador.transform.position + Jugador.transform.forward * distancia;
			GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, Jugador.transform.rotation * Quaternion.Euler(0f, 180f, 0f));
			GameWorld.Frames(1);
			return go.GetComponent<Character>();
		}

		/// <summary>Puts an item of the given prefab in the player's inventory and equips it.</summary>
		protected static ItemDrop.ItemData Empunar(string prefab, int calidad = 1)
		{
			ItemDrop.ItemData item = Jugador.GetInventory().AddItem(prefab, 1, calidad, 0, 0L, "");
			Jugador.EquipItem(item);
			GameWorld.Frames(1);
			return item;
		}
	}
}
