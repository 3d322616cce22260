// Stand-in for Valheim's Humanoid (plain game work): a character with an inventory and equipment.
// Equipping writes the items' prefab hashes to the ZDO through VisEquipment; StartAttack starts a
// copy of the current weapon's attack, which the physics step plays (Attack.Update); holding the
// block keeps the block timer that makes a timed block; Pickup takes an item from the ground.
using System;
using UnityEngine;
using Object = UnityEngine.Object;
using ItemType = ItemDrop.ItemData.ItemType;

public class Humanoid : Character
{
	public float m_blockStaminaDrain = 10f;

	[NonSerialized] public Attack m_currentAttack;
	/// <summary>Seconds the block has been held; -1 while not blocking.</summary>
	[NonSerialized] public float m_blockTimer = -1f;
	/// <summary>Seconds the bow has been drawn; 0 while not drawing.</summary>
	[NonSerialized] public float m_attackDrawTime;

	protected Inventory m_inventory;
	protected VisEquipment m_visEquipment;
	protected ItemDrop.ItemData m_rightItem, m_leftItem, m_ammoItem, m_hiddenRightItem, m_hiddenLeftItem;
	protected float m_lastCombatTimer = 999f;

	protected override void Awake()
	{
		base.Awake();
		m_visEquipment = GetComponent<VisEquipment>();
		m_inventory = new Inventory("Inventory", null, 8, 4);
	}

	public override void CustomFixedUpdate(float fixedDeltaTime)
	{
		base.CustomFixedUpdate(fixedDeltaTime);
		if (!IsOwner() || IsDead()) return;
		// The attack's clip time runs at the animator's speed.
		m_lastCombatTimer += fixedDeltaTime;
		if (InAttack()) m_currentAttack.Update(fixedDeltaTime * (m_animator != null ? m_animator.speed : 1f));
		m_blockTimer = !IsBlocking() ? -1f : m_blockTimer < 0f ? 0f : m_blockTimer + fixedDeltaTime;
	}

	public Inventory GetInventory() => m_inventory;

	// ------------------------------------------------------------------ attack

	public bool StartAttack(Character target, bool secondaryAttack)
	{
		if (InAttack() || InDodge() || IsStaggering() || IsDead()) return false;
		ItemDrop.ItemData weapon = GetCurrentWeapon();
		Attack template = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
		if (template == null || string.IsNullOrEmpty(template.m_attackAnimation)) return false;
		Attack attack = template.Clone();
		if (!attack.Start(this, m_zanim, m_animEvent, weapon, GetAttackDrawPercentage())) return false;
		m_currentAttack = attack;
		m_lastCombatTimer = 0f;
		return true;
	}

	public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();

	public override void Stagger(Vector3 forceDirection)
	{
		base.Stagger(forceDirection);
		if (m_currentAttack != null) m_currentAttack.Stop();
		m_attackDrawTime = 0f;
	}

	/// <summary>How far the bow is drawn, 0 to 1: the draw time over the weapon's draw duration,
	/// which skill shortens to a fifth.</summary>
	public float GetAttackDrawPercentage()
	{
		Attack attack = GetCurrentWeapon()?.m_shared.m_attack;
		if (attack == null || !attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
		float duration = Mathf.Lerp(attack.m_drawDurationMin, attack.m_drawDurationMin * 0.2f, GetSkillFactor(GetCurrentWeapon().m_shared.m_skillType));
		return duration > 0f ? Mathf.Clamp01(m_attackDrawTime / duration) : 1f;
	}

	public override float GetAttackSpeedFactorMovement() => InAttack() ? m_currentAttack.m_speedFactor : 1f;

	// ------------------------------------------------------------------ block

	public override bool IsBlocking() => m_blocking && !InAttack() && !InDodge() && !IsStaggering() && GetCurrentBlocker() != null;

	/// <summary>The shield, or else the weapon, that blocks.</summary>
	public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

	/// <summary>Blocks a hit from the front: the block power (times the timed-block bonus within
	/// 0.25 s of raising the guard) comes off the hit, the block costs stamina, and a block that
	/// can't hold the hit, or runs out of stamina, staggers.</summary>
	public override bool BlockAttack(HitData hit, Character attacker)
	{
		ItemDrop.ItemData blocker = GetCurrentBlocker();
		if (Vector3.Dot(hit.m_dir, transform.forward) > 0f || blocker == null) return false;
		bool timedBlock = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer >= 0f && m_blockTimer < 0.25f;
		float power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking)) * (timedBlock ? blocker.m_shared.m_timedBlockBonus : 1f);
		float blockable = hit.m_damage.GetTotalBlockableDamage();
		float blocked = Mathf.Min(blockable, power);
		UseStamina(timedBlock || power <= 0f ? m_blockStaminaDrain : m_blockStaminaDrain * blocked / power);
		bool haveStamina = HaveStamina();
		if (haveStamina) hit.BlockDamage(blocked);
		if (!haveStamina || power < blockable) Stagger(hit.m_dir);
		if (timedBlock && attacker != null) attacker.Stagger(-hit.m_dir);
		RaiseSkill(Skills.SkillType.Blocking, timedBlock ? 2f : 1f);
		return true;
	}

	// ------------------------------------------------------------------ equipment

	public ItemDrop.ItemData GetCurrentWeapon()
	{
		if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
		if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemType.Torch) return m_leftItem;
		return null;
	}

	public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
	public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_ammoItem);

	/// <summary>Equips a carried item in its hand(s), taking off what it displaces.</summary>
	public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
	{
		if (item == null || IsItemEquiped(item) || !m_inventory.ContainsItem(item)) return false;
		ItemType type = item.m_shared.m_itemType;
		switch (type)
		{
			case ItemType.OneHandedWeapon:
			case ItemType.Torch:
			case ItemType.Tool:
				UnequipItem(m_rightItem, triggerEquipEffects);
				if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemType.Shield && m_leftItem.m_shared.m_itemType != ItemType.Torch)
					UnequipItem(m_leftItem, triggerEquipEffects);
				m_rightItem = item;
				break;
			case ItemType.Shield:
				UnequipItem(m_leftItem, triggerEquipEffects);
				if (m_rightItem != null && m_rightItem.m_shared.m_itemType != ItemType.OneHandedWeapon && m_rightItem.m_shared.m_itemType != ItemType.Torch)
					UnequipItem(m_rightItem, triggerEquipEffects);
				m_leftItem = item;
				break;
			case ItemType.Bow:
			case ItemType.TwoHandedWeapon:
			case ItemType.TwoHandedWeaponLeft:
				UnequipItem(m_leftItem, triggerEquipEffects);
				UnequipItem(m_rightItem, triggerEquipEffects);
				if (type == ItemType.TwoHandedWeapon) m_rightItem = item;
				else m_leftItem = item;
				break;
			case ItemType.Ammo:
				UnequipItem(m_ammoItem, triggerEquipEffects);
				m_ammoItem = item;
				break;
			default:
				return false;
		}
		m_hiddenRightItem = null;
		m_hiddenLeftItem = null;
		item.m_equipped = true;
		SetupVisEquipment(m_visEquipment, false);
		return true;
	}

	public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
	{
		if (item == null) return;
		if (item == m_hiddenLeftItem) m_hiddenLeftItem = null;
		if (item == m_hiddenRightItem) m_hiddenRightItem = null;
		if (item == m_rightItem) m_rightItem = null;
		if (item == m_leftItem) m_leftItem = null;
		if (item == m_ammoItem) m_ammoItem = null;
		item.m_equipped = false;
		SetupVisEquipment(m_visEquipment, false);
	}

	/// <summary>Puts the hand items away on the back.</summary>
	public void HideHandItems()
	{
		if (m_leftItem == null && m_rightItem == null) return;
		ItemDrop.ItemData left = m_leftItem, right = m_rightItem;
		UnequipItem(left);
		UnequipItem(right);
		m_hiddenLeftItem = left;
		m_hiddenRightItem = right;
		SetupVisEquipment(m_visEquipment, false);
	}

	/// <summary>Takes the items on the back into the hands again.</summary>
	public void ShowHandItems()
	{
		ItemDrop.ItemData left = m_hiddenLeftItem, right = m_hiddenRightItem;
		m_hiddenLeftItem = m_hiddenRightItem = null;
		if (left != null) EquipItem(left);
		if (right != null) EquipItem(right);
		SetupVisEquipment(m_visEquipment, false);
	}

	public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
	{
		if (visEq == null) return;
		visEq.SetLeftItem(PrefabName(m_leftItem), 0);
		visEq.SetRightItem(PrefabName(m_rightItem));
		visEq.SetLeftBackItem(PrefabName(m_hiddenLeftItem), 0);
		visEq.SetRightBackItem(PrefabName(m_hiddenRightItem));
	}

	private static string PrefabName(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";

	// ------------------------------------------------------------------ picking up

	/// <summary>Takes an item lying in the world into the inventory and removes the ground object;
	/// a weapon goes to an empty hand.</summary>
	public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
	{
		ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
		if (drop == null) return false;
		drop.Load();
		ItemDrop.ItemData item = drop.m_itemData;
		if (m_inventory.ContainsItem(item)) return false;
		if (!m_inventory.AddItem(item))
		{
			Message(MessageHud.MessageType.Center, "$msg_noroom");
			return false;
		}
		ZNetView nview = go.GetComponent<ZNetView>();
		if (nview != null && nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
		else Object.Destroy(go);
		if (autoequip && item.IsWeapon() && m_rightItem == null && m_hiddenRightItem == null && m_hiddenLeftItem == null
			&& (m_leftItem == null || m_leftItem.m_shared.m_itemType == ItemType.Shield))
			EquipItem(item);
		Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, item.m_stack);
		return true;
	}

	/// <summary>Makes an item from its prefab and picks it up; null if it doesn't fit.</summary>
	public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
	{
		ZNetView.m_forceDisableInit = true;
		GameObject go = Object.Instantiate(prefab);
		ZNetView.m_forceDisableInit = false;
		ItemDrop drop = go.GetComponent<ItemDrop>();
		if (drop != null && stackSize > 0) drop.m_itemData.m_stack = Mathf.Clamp(stackSize, 1, drop.m_itemData.m_shared.m_maxStackSize);
		if (Pickup(go, autoequip, false)) return drop.m_itemData;
		Object.Destroy(go);
		return null;
	}
}
