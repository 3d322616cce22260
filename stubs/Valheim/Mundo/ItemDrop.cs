// Stand-in for Valheim's ItemDrop: an item lying in the world, and the item data (ItemData,
// SharedData) that inventories hold. The shared data is common to every copy of one item.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour
{
	[Serializable]
	public class ItemData
	{
		public enum ItemType
		{
			Material = 1,
			Consumable = 2,
			OneHandedWeapon = 3,
			Bow = 4,
			Shield = 5,
			Ammo = 9,
			TwoHandedWeapon = 14,
			Torch = 15,
			Misc = 16,
			Tool = 19,
			TwoHandedWeaponLeft = 22,
			AmmoNonEquipable = 23
		}

		[Serializable]
		public class SharedData
		{
			public string m_name = "";
			public string m_description = "";
			public ItemType m_itemType = ItemType.Misc;
			public Sprite[] m_icons = new Sprite[0];
			public int m_maxStackSize = 1;
			public int m_maxQuality = 1;
			public Skills.SkillType m_skillType = Skills.SkillType.Swords;
			public int m_toolTier;
			public HitData.DamageTypes m_damages;
			public HitData.DamageTypes m_damagesPerLevel;
			public float m_attackForce = 30f;
			public bool m_dodgeable;
			public bool m_blockable;
			public float m_blockPower = 10f;
			public float m_blockPowerPerLevel;
			public float m_timedBlockBonus = 1.5f;
			public string m_ammoType = "";
			public Attack m_attack = new Attack();
			public Attack m_secondaryAttack = new Attack();
		}

		public int m_stack = 1;
		public int m_quality = 1;
		public int m_variant;
		public SharedData m_shared = new SharedData();

		[NonSerialized] public long m_crafterID;
		[NonSerialized] public string m_crafterName = "";
		[NonSerialized] public Vector2i m_gridPos = Vector2i.zero;
		[NonSerialized] public bool m_equipped;
		[NonSerialized] public GameObject m_dropPrefab;

		// A copy of this item that shares its shared data.
		public ItemData Clone()
		{
			return (ItemData)MemberwiseClone();
		}

		public HitData.DamageTypes GetDamage()
		{
			return GetDamage(m_quality);
		}

		public HitData.DamageTypes GetDamage(int quality)
		{
			HitData.DamageTypes damages = m_shared.m_damages;
			if (quality > 1)
			{
				damages.Add(m_shared.m_damagesPerLevel, quality - 1);
			}
			return damages;
		}

		// Block power at the item's quality, raised by half again at full skill.
		public float GetBlockPower(float skillFactor)
		{
			float power = m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;
			return power + power * skillFactor * 0.5f;
		}

		public bool IsWeapon()
		{
			switch (m_shared.m_itemType)
			{
				case ItemType.OneHandedWeapon:
				case ItemType.Bow:
				case ItemType.TwoHandedWeapon:
				case ItemType.TwoHandedWeaponLeft:
				case ItemType.Torch:
					return true;
				default:
					return false;
			}
		}

	}

	public ItemData m_itemData = new ItemData();

	private ZNetView m_nview;

	// Finds its ZNetView, points the item at its prefab (ObjectDB, by the name without "(Clone)")
	// and shares the prefab's shared data; then writes its item to a new ZDO, or reads it back.
	public void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject.name)) : null;
		if (prefab != null)
		{
			m_itemData.m_dropPrefab = prefab;
			ItemDrop fromPrefab = prefab.GetComponent<ItemDrop>();
			if (fromPrefab != null && fromPrefab != this)
			{
				m_itemData.m_shared = fromPrefab.m_itemData.m_shared;
			}
		}
		if (m_nview == null || !m_nview.IsValid())
		{
			return;
		}
		if (m_nview.GetZDO().GetInt(ZDOVars.s_stack, 0) == 0)
		{
			Save();
		}
		else
		{
			Load();
		}
	}

	public void Save()
	{
		if (m_nview == null || !m_nview.IsValid())
		{
			return;
		}
		ZDO zdo = m_nview.GetZDO();
		zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
		zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
		zdo.Set(ZDOVars.s_variant, m_itemData.m_variant);
		zdo.Set(ZDOVars.s_crafterID, m_itemData.m_crafterID);
		zdo.Set(ZDOVars.s_crafterName, m_itemData.m_crafterName);
	}

	public void Load()
	{
		if (m_nview == null || !m_nview.IsValid())
		{
			return;
		}
		ZDO zdo = m_nview.GetZDO();
		m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
		m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
		m_itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, m_itemData.m_variant);
		m_itemData.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, m_itemData.m_crafterID);
		m_itemData.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, m_itemData.m_crafterName);
	}

	// Puts a copy of the item (amount of its stack) into the world.
	public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
	{
		ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
		drop.m_itemData = item.Clone();
		drop.m_itemData.m_equipped = false;
		if (amount > 0)
		{
			drop.m_itemData.m_stack = amount;
		}
		drop.Save();
		return drop;
	}
}
