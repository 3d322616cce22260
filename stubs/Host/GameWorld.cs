// Stand-in for the game's start: builds a small world (made-up items, materials, stations,
// projectiles, creatures, a bird, the start temple and the Player prefab), loads the plug-in as BepInEx
// does and lets the game's objects wake in the game's order. The tests use it too.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
	public static class GameWorld
	{
		static GameObject _prefabs;
		static readonly List<GameObject> _all = new List<GameObject>();

		public static BaseUnityPlugin Plugin { get; private set; }
		public static Player Player => global::Player.m_localPlayer;

		/// <summary>Starts the world once per process; later calls return at once.</summary>
		public static void Start()
		{
			if (Plugin != null) return;
			Plugin = LoadPlugin();
			BuildPrefabs();

			// The game's scene: its managers wake in this order once the object is activated.
			GameObject main = new GameObject("_GameMain");
			main.SetActive(false);
			ZNetScene scene = main.AddComponent<ZNetScene>();
			scene.m_prefabs = new List<GameObject>(_all);
			ObjectDB db = main.AddComponent<ObjectDB>();
			db.m_items = _all.Where(p => p.GetComponent<ItemDrop>() != null).ToList();
			main.AddComponent<ZNet>();
			ZoneSystem zones = main.AddComponent<ZoneSystem>();
			zones.m_locations = new List<ZoneSystem.ZoneLocation> { StartTemple() };
			main.AddComponent<Game>();
			main.AddComponent<global::Console>();
			main.AddComponent<MessageHud>();
			main.AddComponent<Minimap>();
			main.AddComponent<InventoryGui>();
			main.AddComponent<TextViewer>();
			main.AddComponent<MaterialMan>();
			main.SetActive(true);
			// The start plays the world's host, who has typed devcommands.
			Terminal.m_cheat = true;
			Frames(2);

			Vector3 spawn = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
			GameObject player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), spawn, Quaternion.identity);
			global::Player.m_localPlayer = player.GetComponent<Player>();
			Frames(2);
		}

		/// <summary>Finds the BaseUnityPlugin class with [BepInPlugin] in the built mod and adds it to a GameObject.</summary>
		static BaseUnityPlugin LoadPlugin()
		{
			Assembly mod = Assembly.Load("RelicsOfAsgard");
			// Only the first matching class of this one assembly is loaded, while BepInEx's
			// chainloader loads every plug-in it finds, ordered by their dependencies.
			Type type = mod.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
			GameObject manager = new GameObject("BepInEx_Manager");
			Object.DontDestroyOnLoad(manager);
			return (BaseUnityPlugin)manager.AddComponent(type);
		}

		public static void Frames(int n, float dt = 0.02f)
		{
			for (int i = 0; i < n; i++) EngineLoop.Frame(dt);
		}

		public static void Seconds(float s) => Frames(Mathf.CeilToInt(s / 0.02f));

		/// <summary>Runs a console line as the player types it.</summary>
		public static void Run(string line)
		{
			global::Console.instance.TryRunCommand(line);
			Frames(5);
		}

		// ------------------------------------------------------------------ prefabs

		static void BuildPrefabs()
		{
			_prefabs = new GameObject("_Prefabs");
			_prefabs.SetActive(false);
			Object.DontDestroyOnLoad(_prefabs);

			GameObject spearProjectile = Projectile("bronzespear_projectile");
			GameObject arrowProjectile = Projectile("arrow_wood_projectile");
			GameObject arrow = Item("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.Bows, 0, 0, 22, 0, 1);
			arrow.GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType = "$ammo_arrows";
			arrow.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 100;
			arrow.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = arrowProjectile;

			// Reference weapons per biome, with made-up damages that rise biome by biome.
			string[][] weapons =
			{
				new[] { "Spear", "SpearFlint", "SpearBronze", "SpearElderbark", "SpearWolfFang", "SpearCarapace", "SpearSplitner", "SpearGold" },
				new[] { "Axe", "AxeStone", "AxeFlint", "AxeBronze", "AxeIron", "AxeBlackMetal", "AxeJotunBane", "AxeGold" },
				new[] { "Sword", "SwordBronze", "SwordIron", "SwordSilver", "SwordBlackmetal", "SwordMistwalker", "SwordNiedhogg", "SwordGold" },
				new[] { "THSword", "THSwordKrom", "THSwordSlayer", "THSwordGold" },
				new[] { "Bow", "Bow", "BowFineWood", "BowHuntsman", "BowDraugrFang", "BowSpineSnap", "BowAshlands", "BowGold" },
				new[] { "Knife", "KnifeFlint", "KnifeCopper", "KnifeSilver", "KnifeBlackMetal", "KnifeSkollAndHati", "KnifeGold" },
			};
			foreach (string[] kind in weapons)
			{
				for (int i = 1; i < kind.Length; i++)
				{
					float total = 15f + 12f * i;
					GameObject w = Weapon(kind[0], kind[i], total);
					if (kind[0] != "Spear") continue;
					w.GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack.m_attackProjectile = spearProjectile;
					w.GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack.m_consumeItem = true;
				}
			}

			foreach (string m in new[] { "Feathers", "Needle", "CelestialFeather", "FreezeGland", "Crystal", "Bloodbag", "Eitr",
				"CharredBone", "SurtlingCore", "DragonTear", "FlametalNew", "FineWood", "LoxPelt", "WolfFang", "WolfPelt", "Flint",
				"LeatherScraps", "Bronze", "Iron", "Silver", "BlackMetal", "LinenThread", "Carapace", "Gold", "Wood", "Stone" })
			{
				GameObject mat = Item(m, ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None, 0, 0, 0, 0, 1);
				mat.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 999;
			}

			foreach (string s in new[] { "piece_workbench", "forge", "blackforge" })
			{
				GameObject st = Prefab(s);
				st.AddComponent<ZNetView>();
				st.AddComponent<CraftingStation>().m_name = "$piece_" + s.Replace("piece_", "");
				st.AddComponent<Piece>().m_name = "$piece_" + s.Replace("piece_", "");
				Box(st.transform, "model", new Vector3(2f, 1f, 1f));
			}

			Creature("Boar", "$enemy_boar", 60f, false);
			Creature("Greyling", "$enemy_greyling", 40f, false);
			Creature("Eikthyr", "$enemy_eikthyr", 500f, true);
			PlayerPrefab();

			// A bird of the sky, as the game's crows: Gungnir's ravens are copied from it.
			GameObject crow = Prefab("Crow");
			crow.AddComponent<ZNetView>();
			crow.AddComponent<SphereCollider>();
			Box(crow.transform, "body", new Vector3(0.3f, 0.2f, 0.5f)).AddComponent<Animator>();
			crow.AddComponent<Light>();
			// Its feathers: a particle object with a second system beneath it.
			GameObject feathers = new GameObject("feathers");
			feathers.transform.SetParent(crow.transform, false);
			feathers.AddComponent<ParticleSystem>();
			GameObject down = new GameObject("down");
			down.transform.SetParent(feathers.transform, false);
			down.AddComponent<ParticleSystem>();

			GameObject oak = Prefab("Oak1");
			Box(oak.transform, "trunk", new Vector3(1f, 8f, 1f));
			// The game's effects that the mod's events name: particles, or a sound that plays once.
			foreach (string fx in new[] { "vfx_Frost", "vfx_HitSparks", "vfx_ice_hit", "vfx_ice_destroyed", "vfx_perfectblock",
				"vfx_troll_groundslam", "vfx_raven_feathers", "fx_lightningweapon_hit", "fx_summon_spirit_spawn", "fx_eikthyr_forwardshockwave",
				"sfx_metal_blocked", "sfx_raven_kaw", "sfx_ice_hit", "sfx_gdking_stomp", "sfx_wolf_alerted", "sfx_weapons_blood_impact" })
			{
				GameObject go = Prefab(fx);
				if (fx.StartsWith("sfx_"))
				{
					go.AddComponent<AudioSource>();
					go.AddComponent<ZSFX>();
				}
				else
				{
					go.AddComponent<ParticleSystem>();
					go.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = fx + "_mat" };
				}
				TimedDestruction end = go.AddComponent<TimedDestruction>();
				end.m_timeout = 2f;
				end.m_triggerOnAwake = true;
			}
		}

		static GameObject Prefab(string name)
		{
			GameObject go = new GameObject(name);
			go.transform.SetParent(_prefabs.transform, false);
			_all.Add(go);
			return go;
		}

		static GameObject Box(Transform parent, string name, Vector3 size)
		{
			GameObject go = new GameObject(name);
			go.transform.SetParent(parent, false);
			Mesh mesh = new Mesh { name = name };
			mesh.vertices = new[] { -size / 2f, size / 2f };
			mesh.RecalculateBounds();
			go.AddComponent<MeshFilter>().sharedMesh = mesh;
			go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
			go.transform.localPosition = new Vector3(0f, size.y / 2f, 0f);
			return go;
		}

		static GameObject Projectile(string name)
		{
			GameObject go = Prefab(name);
			go.AddComponent<ZNetView>();
			Projectile p = go.AddComponent<Projectile>();
			p.m_gravity = 5f;
			p.m_ttl = 4f;
			Box(go.transform, "visual", new Vector3(0.1f, 0.1f, 1.5f));
			return go;
		}

		static GameObject Item(string id, ItemDrop.ItemData.ItemType type, Skills.SkillType skill,
			float slash, float pierce, float blunt, float perLevel, int maxQuality)
		{
			GameObject go = Prefab(id);
			go.AddComponent<ZNetView>();
			go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 1f);
			ItemDrop drop = go.AddComponent<ItemDrop>();
			ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
			s.m_name = "$item_" + id.ToLowerInvariant();
			s.m_itemType = type;
			s.m_skillType = skill;
			s.m_maxQuality = maxQuality;
			s.m_maxStackSize = 1;
			s.m_damages.m_slash = slash;
			s.m_damages.m_pierce = pierce;
			s.m_damages.m_blunt = blunt;
			s.m_damagesPerLevel.m_slash = slash > 0f ? perLevel : 0f;
			s.m_damagesPerLevel.m_pierce = pierce > 0f ? perLevel : 0f;
			s.m_damagesPerLevel.m_blunt = blunt > 0f ? perLevel : 0f;
			drop.m_itemData.m_dropPrefab = go;
			Transform attach = new GameObject("attach").transform;
			attach.SetParent(go.transform, false);
			Box(attach, "mesh", new Vector3(0.1f, 1f, 0.1f));
			return go;
		}

		static GameObject Weapon(string kind, string id, float total)
		{
			ItemDrop.ItemData.ItemType type = kind == "THSword" ? ItemDrop.ItemData.ItemType.TwoHandedWeapon
				: kind == "Bow" ? ItemDrop.ItemData.ItemType.Bow : ItemDrop.ItemData.ItemType.OneHandedWeapon;
			Skills.SkillType skill = kind == "Spear" ? Skills.SkillType.Spears : kind == "Axe" ? Skills.SkillType.Axes
				: kind == "Bow" ? Skills.SkillType.Bows : kind == "Knife" ? Skills.SkillType.Knives : Skills.SkillType.Swords;
			bool pierce = kind == "Spear" || kind == "Bow" || kind == "Knife";
			GameObject go = Item(id, type, skill, pierce ? 0f : total, pierce ? total : 0f, 0f, 6f, 4);
			ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
			if (kind == "Axe") { s.m_damages.m_chop = total; s.m_damagesPerLevel.m_chop = 5f; s.m_toolTier = (int)(total / 20f); }
			s.m_attack = new Attack
			{
				m_attackType = kind == "Bow" ? Attack.AttackType.Projectile : Attack.AttackType.Horizontal,
				m_attackAnimation = kind.ToLowerInvariant() + "_attack",
				m_attackRange = kind == "Spear" ? 2.5f : 2f,
				m_attackAngle = 90f,
				m_projectileVel = 40f,
				m_projectileVelMin = 10f,
				m_bowDraw = kind == "Bow",
				m_drawAnimationState = kind == "Bow" ? "bow_aim" : "",
				m_drawDurationMin = 1f,
			};
			s.m_secondaryAttack = new Attack
			{
				m_attackType = kind == "Spear" ? Attack.AttackType.Projectile : Attack.AttackType.Horizontal,
				m_attackAnimation = kind.ToLowerInvariant() + "_secondary",
				m_attackRange = 2.5f,
				m_attackAngle = 120f,
				m_projectileVel = 25f,
				m_damageMultiplier = 1.5f,
			};
			if (kind == "Bow") s.m_ammoType = "$ammo_arrows";
			s.m_blockPower = 10f;
			s.m_timedBlockBonus = 2f;
			Transform back = new GameObject("attach_back").transform;
			back.SetParent(go.transform, false);
			Box(back, "mesh", new Vector3(0.1f, 1f, 0.1f));
			return go;
		}

		static void Creature(string id, string name, float health, bool boss)
		{
			GameObject go = Prefab(id);
			go.AddComponent<ZNetView>();
			CapsuleCollider body = go.AddComponent<CapsuleCollider>();
			body.height = 1.5f;
			body.center = new Vector3(0f, 0.75f, 0f);
			Humanoid c = go.AddComponent<Humanoid>();
			c.m_name = name;
			c.m_health = health;
			c.m_boss = boss;
			Box(go.transform, "Visual", new Vector3(1f, 1.5f, 1f)).AddComponent<Animator>();
		}

		static void PlayerPrefab()
		{
			GameObject go = Prefab("Player");
			go.AddComponent<ZNetView>();
			CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
			capsule.height = 1.8f;
			capsule.center = new Vector3(0f, 0.9f, 0f);
			Transform visual = new GameObject("Visual").transform;
			visual.SetParent(go.transform, false);
			visual.gameObject.AddComponent<Animator>();
			visual.gameObject.AddComponent<CharacterAnimEvent>();
			go.AddComponent<ZSyncAnimation>().m_syncBools = new List<string> { "blocking", "bow_aim", "crouching", "equipping" };
			go.AddComponent<Skills>();
			go.AddComponent<PlayerController>();
			Transform body = Box(visual, "body", new Vector3(0.6f, 1.8f, 0.4f)).transform;
			VisEquipment vis = go.AddComponent<VisEquipment>();
			// The right arm's bones, shoulder to grip, as the game's skeleton has them.
			Transform arm = Joint(Joint(visual, "RightArm", new Vector3(0.25f, 1.45f, 0f)), "RightForeArm", new Vector3(0.1f, -0.2f, 0.1f));
			vis.m_rightHand = Joint(Joint(arm, "RightHand", new Vector3(0.05f, -0.15f, 0.1f)), "RightHand_Attach", Vector3.zero);
			vis.m_leftHand = Joint(visual, "LeftHand", new Vector3(-0.4f, 1.1f, 0.2f));
			vis.m_backMelee = Joint(visual, "BackMelee", new Vector3(0f, 1.3f, -0.25f));
			vis.m_backTwohandedMelee = Joint(visual, "BackTwohandedMelee", new Vector3(0f, 1.3f, -0.25f));
			vis.m_backBow = Joint(visual, "BackBow", new Vector3(0f, 1.3f, -0.25f));
			vis.m_bodyModel = body.gameObject.AddComponent<SkinnedMeshRenderer>();
			Player p = go.AddComponent<Player>();
			p.m_name = "Player";
			p.m_health = 100f;
		}

		static Transform Joint(Transform parent, string name, Vector3 pos)
		{
			Transform t = new GameObject(name).transform;
			t.SetParent(parent, false);
			t.localPosition = pos;
			return t;
		}

		/// <summary>The start temple: a ring of tall stones around the game's vegvisir rock.</summary>
		static ZoneSystem.ZoneLocation StartTemple()
		{
			GameObject go = Prefab("StartTemple");
			go.AddComponent<Location>().m_exteriorRadius = 12f;
			GameObject rock = Box(go.transform, "Vegvisir", new Vector3(1f, 2f, 0.4f));
			rock.transform.localPosition = new Vector3(0f, 1f, 6f);
			rock.AddComponent<Vegvisir>();
			for (int i = 0; i < 6; i++)
			{
				float a = i * Mathf.PI / 3f;
				GameObject stone = Box(go.transform, "stone" + i, new Vector3(1f, 3f, 1f));
				stone.transform.localPosition = new Vector3(Mathf.Sin(a) * 8f, 1.5f, Mathf.Cos(a) * 8f);
			}
			return new ZoneSystem.ZoneLocation
			{
				m_prefabName = "StartTemple",
				m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(go),
				m_enable = true,
				m_biome = Heightmap.Biome.Meadows,
				m_quantity = 1,
				m_prioritized = true,
				m_centerFirst = true,
			};
		}
	}
}
