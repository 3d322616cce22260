// Stand-in for Valheim's Character (plain game work, no rendering or physics engine): health kept
// in the ZDO, damage through Damage -> RPC_Damage -> ApplyDamage, death through OnDeath (which
// destroys the object through ZNetScene), status effects, stagger, and a plain walk along the move
// direction each physics step (speed from CheckRun, the attack and the status effects).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
	public enum Faction { Players, ForestMonsters = 2 }

	private const float StaggerDuration = 1f;
	private static readonly List<Character> s_characters = new List<Character>();

	public string m_name = "";
	public Faction m_faction = Faction.ForestMonsters;
	public bool m_boss;
	/// <summary>Maximum health.</summary>
	public float m_health = 10f;
	public float m_speed = 4f;
	public float m_runSpeed = 7f;
	/// <summary>Stagger damage, as a fraction of the maximum health, that staggers; 0 never.</summary>
	public float m_staggerDamageFactor = 0.5f;

	// The controls: set by the input (Player.SetControls) or whoever drives the character.
	[NonSerialized] public Vector3 m_moveDir;
	[NonSerialized] public Vector3 m_lookDir = Vector3.forward;
	[NonSerialized] public bool m_run, m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_blocking;

	[NonSerialized] public HitData m_lastHit;
	[NonSerialized] public ZSyncAnimation m_zanim;
	[NonSerialized] public Animator m_animator;
	[NonSerialized] public CharacterAnimEvent m_animEvent;
	[NonSerialized] public ZNetView m_nview;
	[NonSerialized] public CapsuleCollider m_collider;

	protected SEMan m_seman;
	protected bool m_dead;
	private float m_staggerTimer;
	private float m_staggerDamage;

	public static List<Character> GetAllCharacters() => s_characters;

	protected virtual void Awake()
	{
		s_characters.Add(this);
		m_nview = GetComponent<ZNetView>();
		m_collider = GetComponent<CapsuleCollider>();
		m_zanim = GetComponent<ZSyncAnimation>();
		m_animator = GetComponentInChildren<Animator>();
		m_animEvent = m_animator != null ? m_animator.GetComponent<CharacterAnimEvent>() : null;
		m_seman = new SEMan(this, m_nview);
		m_lookDir = transform.forward;
	}

	protected virtual void OnDestroy() => s_characters.Remove(this);

	protected void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

	public virtual void CustomFixedUpdate(float fixedDeltaTime)
	{
		if (!IsOwner() || IsDead()) return;
		m_seman.Update(fixedDeltaTime);
		if (m_staggerTimer > 0f) m_staggerTimer -= fixedDeltaTime;
		// Stagger damage wears off over five seconds.
		m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * m_staggerDamageFactor / 5f * fixedDeltaTime);
		UpdateMotion(fixedDeltaTime);
		CheckDeath();
	}

	public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
	public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

	// ------------------------------------------------------------------ movement

	public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

	/// <summary>Where ranged attacks aim: the look direction.</summary>
	public Vector3 GetAimDir(Vector3 fromPoint) => m_lookDir.sqrMagnitude > 0.0001f ? m_lookDir.normalized : transform.forward;

	/// <summary>Walks or runs along the move direction, facing it (or the look direction while
	/// AlwaysRotateCamera holds).</summary>
	private void UpdateMotion(float dt)
	{
		Vector3 dir = Vector3.ProjectOnPlane(m_moveDir, Vector3.up);
		if (dir.sqrMagnitude > 1f) dir.Normalize();
		float speed = CheckRun(dir, dt) ? m_runSpeed : m_speed;
		speed *= GetAttackSpeedFactorMovement();
		m_seman.ApplyStatusEffectSpeedMods(ref speed, dir);
		if (IsStaggering()) speed = 0f;
		bool moving = dir.sqrMagnitude > 0.0001f && speed > 0f;
		if (moving) transform.position += dir * (speed * dt);
		bool camera = AlwaysRotateCamera();
		Vector3 face = Vector3.ProjectOnPlane(camera ? m_lookDir : dir, Vector3.up);
		if ((moving || camera) && face.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(face.normalized);
	}

	public virtual bool CheckRun(Vector3 moveDir, float dt) => m_run && moveDir.magnitude >= 0.1f && !InAttack() && !InDodge();
	public virtual bool AlwaysRotateCamera() => false;
	public virtual float GetAttackSpeedFactorMovement() => 1f;

	// ------------------------------------------------------------------ health and damage

	public float GetMaxHealth() => m_health;

	public float GetHealth()
	{
		ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
		return zdo != null ? zdo.GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();
	}

	public void SetHealth(float health)
	{
		if (IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
	}

	public void Heal(float hp, bool showText = true)
	{
		float health = GetHealth();
		if (hp > 0f && IsOwner() && !IsDead() && health > 0f) SetHealth(Mathf.Min(health + hp, GetMaxHealth()));
	}

	/// <summary>Sends the hit to the character's owner, which is this process.</summary>
	public void Damage(HitData hit)
	{
		if (hit != null && m_nview != null && m_nview.IsValid()) RPC_Damage(0L, hit);
	}

	/// <summary>The owner's side of a hit: the block, the damage, then death.</summary>
	public void RPC_Damage(long sender, HitData hit)
	{
		if (hit == null || !IsOwner() || GetHealth() <= 0f || IsDead()) return;
		Character attacker = hit.GetAttacker();
		if (hit.HaveAttacker() && attacker == null) return;
		if (IsPlayer() && attacker != null && attacker.IsPlayer()) return; // no player versus player
		if (hit.m_blockable && IsBlocking()) BlockAttack(hit, attacker);
		ApplyDamage(hit, true, true);
		CheckDeath();
	}

	public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
	{
		if (!IsOwner() || IsDead()) return;
		SetHealth(GetHealth() - hit.GetTotalDamage());
		AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, hit.m_dir);
		m_lastHit = hit;
	}

	private void CheckDeath()
	{
		if (!IsDead() && IsOwner() && GetHealth() <= 0f) OnDeath();
	}

	/// <summary>The creature dies: its object leaves the world.</summary>
	public virtual void OnDeath()
	{
		m_dead = true;
		if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
		else Destroy(gameObject);
	}

	public virtual bool IsDead() => m_dead;

	// ------------------------------------------------------------------ stagger

	public void AddStaggerDamage(float damage, Vector3 forceDirection)
	{
		if (m_staggerDamageFactor <= 0f || damage <= 0f) return;
		m_staggerDamage += damage;
		if (m_staggerDamage < GetMaxHealth() * m_staggerDamageFactor) return;
		m_staggerDamage = 0f;
		Stagger(forceDirection);
	}

	public virtual void Stagger(Vector3 forceDirection)
	{
		if (!IsOwner()) return;
		m_staggerTimer = StaggerDuration;
		if (m_zanim != null) m_zanim.SetTrigger("stagger");
	}

	public bool IsStaggering() => m_staggerTimer > 0f;

	// ------------------------------------------------------------------ what the kinds answer

	public virtual bool IsPlayer() => false;
	public bool IsBoss() => m_boss;
	public Faction GetFaction() => m_faction;
	public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);
	public virtual bool InAttack() => false;
	public virtual bool InDodge() => false;
	public virtual bool IsBlocking() => false;
	public virtual bool BlockAttack(HitData hit, Character attacker) => false;
	public virtual bool HaveStamina(float amount = 0f) => true;
	public virtual void UseStamina(float stamina) { }
	public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
	public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
	public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
	public SEMan GetSEMan() => m_seman;

	/// <summary>Holds the attack animation still a moment (a hit landing).</summary>
	public void FreezeFrame(float duration)
	{
		if (m_animEvent != null) m_animEvent.FreezeFrame(duration);
	}

	// ------------------------------------------------------------------ body (its capsule collider)

	public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up * (GetHeight() * 0.5f);

	public Vector3 GetTopPoint()
	{
		if (m_collider == null) return transform.position + Vector3.up * GetHeight();
		Bounds b = m_collider.bounds;
		return new Vector3(b.center.x, b.max.y, b.center.z);
	}

	public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;
	public float GetHeight() => m_collider != null ? Mathf.Max(m_collider.height, m_collider.radius * 2f) : 2f;
}
