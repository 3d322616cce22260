// Stand-in for Valheim's Attack: one swing or throw of a weapon, copied from the weapon's shared
// data when it starts. With no animation clip, the attack keeps its own clip time, which the
// character's physics step advances at the animator's speed: the hit (OnAttackTrigger) comes at
// TriggerTime and the attack ends at DoneTime. A melee hit (DoMeleeAttack) damages the enemies
// within m_attackRange and m_attackAngle in front; a projectile attack makes its projectiles
// (Projectile.Setup); an attack with m_consumeItem (a throw) then uses the weapon up (ConsumeItem).
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

[Serializable]
public class Attack
{
	public enum AttackType { Horizontal, Vertical, Projectile, None }

	/// <summary>Clip seconds from Start to the hit, and to the end of the attack.</summary>
	public const float TriggerTime = 0.3f, DoneTime = 0.6f;

	public AttackType m_attackType;
	public string m_attackAnimation = "";
	public string m_drawAnimationState = "";
	public float m_attackStamina = 20f;
	/// <summary>Movement speed factor while attacking.</summary>
	public float m_speedFactor = 0.2f;
	public float m_damageMultiplier = 1f;
	public float m_forceMultiplier = 1f;
	public float m_staggerMultiplier = 1f;
	public float m_raiseSkillAmount = 1f;
	public bool m_consumeItem;
	public float m_attackRange = 1.5f;
	public float m_attackHeight = 0.6f;
	/// <summary>Whole angle of the swing, in degrees.</summary>
	public float m_attackAngle = 90f;
	public bool m_bowDraw;
	public float m_drawDurationMin;
	public GameObject m_attackProjectile;
	public float m_projectileVel = 10f;
	public float m_projectileVelMin = 2f;
	public int m_projectiles = 1;
	public float m_attackHitNoise = 30f;

	[NonSerialized] public Humanoid m_character;
	[NonSerialized] public ItemDrop.ItemData m_weapon;
	[NonSerialized] private ItemDrop.ItemData m_ammoItem;
	[NonSerialized] private ZSyncAnimation m_zanim;
	[NonSerialized] private CharacterAnimEvent m_animEvent;
	[NonSerialized] private float m_attackDrawPercentage, m_time;
	[NonSerialized] private bool m_triggered, m_done;

	public Attack Clone() => (Attack)MemberwiseClone();

	/// <summary>Begins the attack: a weapon that shoots needs ammo, and the attack needs its stamina.</summary>
	public bool Start(Humanoid character, ZSyncAnimation zanim, CharacterAnimEvent animEvent, ItemDrop.ItemData weapon, float attackDrawPercentage)
	{
		m_character = character;
		m_zanim = zanim;
		m_animEvent = animEvent;
		m_weapon = weapon;
		m_attackDrawPercentage = attackDrawPercentage;
		m_time = 0f;
		m_triggered = m_done = false;
		if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType) && (m_ammoItem = FindAmmo()) == null)
		{
			character.Message(MessageHud.MessageType.Center, "$msg_outof " + weapon.m_shared.m_ammoType);
			return false;
		}
		if (m_attackStamina > 0f && !character.HaveStamina(m_attackStamina + 0.1f)) return false;
		character.UseStamina(m_attackStamina);
		if (m_zanim != null && m_attackAnimation.Length > 0) m_zanim.SetTrigger(m_attackAnimation);
		if (m_animEvent != null) m_animEvent.Speed(1f); // the clip's opening Speed event
		return true;
	}

	/// <summary>Advances the clip time by dt clip seconds.</summary>
	public void Update(float dt)
	{
		if (m_done) return;
		m_time += dt;
		if (!m_triggered && m_time >= TriggerTime)
		{
			m_triggered = true;
			OnAttackTrigger();
		}
		if (m_time >= DoneTime && !m_done)
		{
			m_done = true;
			if (m_animEvent != null) m_animEvent.Speed(1f); // the clip's closing Speed event
		}
	}

	public bool IsDone() => m_done;

	/// <summary>Breaks the attack off.</summary>
	public void Stop() => m_done = true;

	public void OnAttackTrigger()
	{
		if (m_character == null || m_character.IsDead()) return;
		if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical) DoMeleeAttack();
		else if (m_attackType == AttackType.Projectile) ProjectileAttackTriggered();
		if (m_consumeItem) ConsumeItem();
	}

	/// <summary>Hits every enemy whose body comes within m_attackRange of the attacker and within
	/// half of m_attackAngle of where it faces.</summary>
	public void DoMeleeAttack()
	{
		Transform t = m_character.transform;
		Vector3 forward = Vector3.ProjectOnPlane(t.forward, Vector3.up).normalized;
		List<Character> hits = Character.GetAllCharacters().FindAll(target =>
		{
			if (target == null || target == m_character || target.IsDead() || !BaseAI.IsEnemy(m_character, target)) return false;
			Vector3 to = Vector3.ProjectOnPlane(target.transform.position - t.position, Vector3.up);
			return to.magnitude - target.GetRadius() <= m_attackRange
				&& (to.sqrMagnitude < 0.0001f || Vector3.Angle(forward, to) <= m_attackAngle * 0.5f);
		});
		Vector3 origin = t.position + Vector3.up * m_attackHeight;
		foreach (Character target in hits)
		{
			HitData hit = MakeHit();
			hit.m_point = target.GetCenterPoint();
			hit.m_dir = (hit.m_point - origin).sqrMagnitude > 0.0001f ? (hit.m_point - origin).normalized : forward;
			target.Damage(hit);
		}
		if (hits.Count == 0) return;
		m_character.FreezeFrame(0.15f);
		m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
	}

	/// <summary>Makes the projectiles (the attack's, or the ammo's) ahead of the attacker at
	/// m_attackHeight and m_attackRange, flying where it aims; a bow shoots faster the further drawn.</summary>
	public void ProjectileAttackTriggered()
	{
		GameObject prefab = m_attackProjectile;
		ItemDrop.ItemData ammo = null;
		Inventory inventory = m_character.GetInventory();
		if (!string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType))
		{
			ammo = m_ammoItem != null && inventory.ContainsItem(m_ammoItem) ? m_ammoItem : FindAmmo();
			if (ammo == null) return;
			if (prefab == null) prefab = ammo.m_shared.m_attack?.m_attackProjectile;
			if (ammo.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) inventory.RemoveItem(ammo, 1);
		}
		if (prefab == null) return;
		HitData hit = MakeHit();
		if (ammo != null) hit.m_damage.Add(ammo.GetDamage());
		Transform t = m_character.transform;
		Vector3 spawn = t.position + Vector3.up * m_attackHeight + t.forward * m_attackRange;
		Vector3 aim = m_character.GetAimDir(spawn);
		float speed = m_bowDraw ? Mathf.Lerp(m_projectileVelMin, m_projectileVel, m_attackDrawPercentage) : m_projectileVel;
		for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
		{
			Projectile projectile = Object.Instantiate(prefab, spawn, Quaternion.LookRotation(aim)).GetComponent<Projectile>();
			if (projectile != null) projectile.Setup(m_character, aim * speed, m_attackHitNoise, hit, m_weapon, ammo);
		}
	}

	/// <summary>Uses up the weapon: one off a stack, or the item leaves the hand and the inventory.</summary>
	public void ConsumeItem()
	{
		if (m_character == null || m_weapon == null) return;
		if (m_weapon.m_shared.m_maxStackSize > 1 && m_weapon.m_stack > 1)
		{
			m_weapon.m_stack--;
			return;
		}
		m_character.UnequipItem(m_weapon, false);
		m_character.GetInventory().RemoveItem(m_weapon);
	}

	private ItemDrop.ItemData FindAmmo()
	{
		ItemDrop.ItemData ammo = m_character.GetAmmoItem();
		if (ammo != null && m_character.GetInventory().ContainsItem(ammo) && ammo.m_shared.m_ammoType == m_weapon.m_shared.m_ammoType) return ammo;
		return m_character.GetInventory().GetAmmoItem(m_weapon.m_shared.m_ammoType);
	}

	/// <summary>The hit this attack deals: the weapon's damage times the attack's multiplier.</summary>
	private HitData MakeHit()
	{
		HitData hit = new HitData
		{
			m_damage = m_weapon.GetDamage(),
			m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier,
			m_staggerMultiplier = m_staggerMultiplier,
			m_blockable = m_weapon.m_shared.m_blockable,
			m_dodgeable = m_weapon.m_shared.m_dodgeable,
			m_skill = m_weapon.m_shared.m_skillType,
			m_skillRaiseAmount = m_raiseSkillAmount,
			m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
		};
		hit.m_damage.Modify(m_damageMultiplier);
		hit.SetAttacker(m_character);
		return hit;
	}
}
