// Stand-in for Valheim's Projectile (no physics engine): each physics step it falls by m_gravity,
// slows by m_drag and moves by m_vel, and hits (OnHit) what the step crosses, nearest first: a
// character's body (the bounds of its collider), another enabled collider (Physics.RaycastAll) or
// the ground (ZoneSystem.GetGroundHeight). A character takes the damage Setup gave. The first hit
// stops it (unless m_onlyStopOnTerrain lets it fly on through characters) and it stays
// (m_stayAfterHit...) or goes; it goes when m_ttl runs out.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class Projectile : MonoBehaviour
{
	public HitData.DamageTypes m_damage;
	public bool m_dodgeable;
	public bool m_blockable;
	public float m_attackForce;
	public Skills.SkillType m_skill;
	public float m_raiseSkillAmount = 1f;
	public float m_ttl = 4f;
	public float m_gravity;
	public float m_drag;
	public float m_rayRadius;
	public bool m_stayAfterHitStatic;
	public bool m_stayAfterHitDynamic;
	public bool m_attachToClosestBone;
	public bool m_attachToRigidBody;
	public bool m_onlyStopOnTerrain;
	public bool m_respawnItemOnHit;
	public EffectList m_hitEffects = new EffectList();
	public EffectList m_hitWaterEffects = new EffectList();
	public GameObject m_visual;
	public float m_rotateVisual;
	public float m_rotateVisualY;
	public float m_rotateVisualZ;

	[NonSerialized] public Vector3 m_vel;
	[NonSerialized] public bool m_didHit;
	/// <summary>The item dropped where it hits (a thrown weapon).</summary>
	[NonSerialized] public ItemDrop.ItemData m_spawnItem;

	private Character m_owner;
	private ZNetView m_nview;
	private bool m_destroying;
	private readonly HashSet<Character> m_hitCharacters = new HashSet<Character>();

	public void Awake() => m_nview = GetComponent<ZNetView>();

	public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
	{
		m_owner = owner;
		m_vel = velocity;
		if (hitData != null)
		{
			m_damage = hitData.m_damage;
			m_blockable = hitData.m_blockable;
			m_dodgeable = hitData.m_dodgeable;
			m_attackForce = hitData.m_pushForce;
			m_skill = hitData.m_skill;
			m_raiseSkillAmount = hitData.m_skillRaiseAmount;
		}
		if (m_respawnItemOnHit) m_spawnItem = item;
		if (velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity);
	}

	private void Update()
	{
		float dt = Time.deltaTime;
		if (m_visual != null) m_visual.transform.Rotate(new Vector3(m_rotateVisual * dt, m_rotateVisualY * dt, m_rotateVisualZ * dt));
	}

	private void FixedUpdate()
	{
		if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
		float dt = Time.fixedDeltaTime;
		if (!m_didHit) Fly(dt);
		m_ttl -= dt;
		if (m_ttl <= 0f) DestroyProjectile();
	}

	private struct Crossing
	{
		public float t;
		public Collider collider;
		public Vector3 point, normal;
		public Character character;
	}

	private void Fly(float dt)
	{
		m_vel += Vector3.down * (m_gravity * dt);
		float speed = m_vel.magnitude;
		if (m_drag > 0f && speed > 0f) m_vel -= m_vel.normalized * Mathf.Min(speed, speed * speed * m_drag * dt);
		Vector3 from = transform.position, to = from + m_vel * dt;
		foreach (Crossing c in Crossings(from, to))
		{
			// A character that died earlier in this step is passed by.
			if (c.character is object && (c.character == null || c.character.IsDead())) continue;
			OnHit(c.collider, c.point, false, c.normal);
			if (m_didHit || m_destroying) return;
		}
		transform.position = to;
		if (m_vel.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(m_vel);
	}

	/// <summary>What the step from a to b crosses, nearest first.</summary>
	private List<Crossing> Crossings(Vector3 a, Vector3 b)
	{
		List<Crossing> found = new List<Crossing>();
		Vector3 step = b - a, flat = Vector3.ProjectOnPlane(step, Vector3.up);
		foreach (Character ch in Character.GetAllCharacters())
		{
			Collider body = ch == null || ch == m_owner || ch.IsDead() || m_hitCharacters.Contains(ch) ? null
				: ch.m_collider != null ? ch.m_collider : ch.GetComponentInChildren<Collider>();
			if (body == null) continue;
			// The body is an upright column: its bounds, widened by m_rayRadius. The step's point
			// nearest the column's axis must fall inside.
			Bounds bounds = body.bounds;
			Vector3 axis = bounds.center;
			float t = flat.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(Vector3.ProjectOnPlane(axis - a, Vector3.up), flat) / flat.sqrMagnitude) : 0f;
			Vector3 p = a + step * t;
			Vector3 off = Vector3.ProjectOnPlane(p - axis, Vector3.up);
			if (off.magnitude > Mathf.Max(bounds.extents.x, bounds.extents.z) + m_rayRadius
				|| p.y < bounds.min.y - m_rayRadius || p.y > bounds.max.y + m_rayRadius)
				continue;
			found.Add(new Crossing { t = t, collider = body, point = p, normal = off.sqrMagnitude > 1e-6f ? off.normalized : -step.normalized, character = ch });
		}
		float length = step.magnitude;
		if (length > 1e-6f)
		{
			foreach (RaycastHit rh in Physics.RaycastAll(a, step / length, length))
			{
				Collider col = rh.collider;
				if (col == null || col.isTrigger || col.transform.IsChildOf(transform) || col.GetComponentInParent<Character>() != null) continue;
				found.Add(new Crossing { t = rh.distance / length, collider = col, point = rh.point, normal = rh.normal });
			}
		}
		if (ZoneSystem.instance != null)
		{
			// Only a step from above the ground to below it touches it.
			float aboveA = a.y - ZoneSystem.instance.GetGroundHeight(a), aboveB = b.y - ZoneSystem.instance.GetGroundHeight(b);
			if (aboveA >= 0f && aboveB < 0f)
			{
				float t = aboveA / (aboveA - aboveB);
				Vector3 p = a + step * t;
				p.y = ZoneSystem.instance.GetGroundHeight(p);
				found.Add(new Crossing { t = t, point = p, normal = Vector3.up });
			}
		}
		found.Sort((x, y) => x.t.CompareTo(y.t));
		return found;
	}

	public static GameObject FindHitObject(Collider collider)
	{
		Character character = collider.GetComponentInParent<Character>();
		if (character != null) return character.gameObject;
		ZNetView nview = collider.GetComponentInParent<ZNetView>();
		return nview != null ? nview.gameObject : collider.gameObject;
	}

	/// <summary>A hit: a character (an enemy of the owner) takes the damage; then the hit effects, the
	/// thrown item dropped there, and the projectile stops, unless it flies on through characters.</summary>
	public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
	{
		GameObject go = collider != null ? FindHitObject(collider) : null;
		Character character = go != null ? go.GetComponent<Character>() : null;
		if (character != null)
		{
			if (character == m_owner || (m_owner != null && !BaseAI.IsEnemy(m_owner, character))) return;
			m_hitCharacters.Add(character);
			HitData hit = new HitData
			{
				m_damage = m_damage,
				m_pushForce = m_attackForce,
				m_point = hitPoint,
				m_dir = m_vel.sqrMagnitude > 0.0001f ? m_vel.normalized : transform.forward,
				m_skill = m_skill,
				m_skillRaiseAmount = m_raiseSkillAmount,
				m_blockable = m_blockable,
				m_dodgeable = m_dodgeable,
				m_ranged = true,
				m_hitType = m_owner != null && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
			};
			hit.SetAttacker(m_owner);
			character.Damage(hit);
			if (m_owner != null) m_owner.RaiseSkill(m_skill, m_raiseSkillAmount);
		}
		(water ? m_hitWaterEffects : m_hitEffects).Create(hitPoint, Quaternion.identity);
		if (character != null && m_onlyStopOnTerrain) return;
		if (m_spawnItem != null) ItemDrop.DropItem(m_spawnItem, 0, hitPoint + normal * 0.2f, transform.rotation);
		m_spawnItem = null;
		m_didHit = true;
		transform.position = hitPoint;
		m_vel = Vector3.zero;
		if (!(character != null ? m_stayAfterHitDynamic : m_stayAfterHitStatic)) DestroyProjectile();
	}

	private void DestroyProjectile()
	{
		if (m_destroying) return;
		m_destroying = true;
		if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
		else Object.Destroy(gameObject);
	}
}
