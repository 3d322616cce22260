// Stand-in for Valheim's Player (plain game work): its controls (SetControls, from PlayerController
// or whoever drives it) become attacks, bow draws and blocks each frame in PlayerAttackInput;
// stamina; crafting requirements counted against the inventory; messages go to MessageHud.
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
	public static Player m_localPlayer;
	private static readonly List<Player> s_players = new List<Player>();

	public float m_baseStamina = 100f;
	public float m_staminaRegen = 6f;
	public float m_staminaRegenDelay = 1f;
	public float m_runStaminaDrain = 10f;

	private float m_stamina;
	private float m_staminaRegenTimer;
	private float m_queuedAttackTimer;
	private float m_queuedSecondAttackTimer;
	private Skills m_skills;
	private CraftingStation m_currentStation;
	private readonly HashSet<string> m_knownMaterial = new HashSet<string>();

	public Player() => m_faction = Faction.Players;

	public static List<Player> GetAllPlayers() => s_players;

	protected override void Awake()
	{
		base.Awake();
		s_players.Add(this);
		m_skills = GetComponent<Skills>();
		m_stamina = m_baseStamina;
		m_inventory.m_onChanged += OnInventoryChanged;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		s_players.Remove(this);
		if (m_localPlayer == this) m_localPlayer = null;
	}

	public override bool IsPlayer() => true;
	public long GetPlayerID() => IsOwner() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;
	public string GetPlayerName() => IsOwner() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "...") : "...";

	// ------------------------------------------------------------------ the frame

	public void Update()
	{
		if (!IsOwner()) return;
		float dt = Time.deltaTime;
		if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt;
		else m_stamina = Mathf.Min(m_baseStamina, m_stamina + m_staminaRegen * dt);
		if (IsDead()) return;
		// The Hide key (R) puts the hand items on the back, or takes them back.
		if (TakeInput() && Input.GetKeyDown(KeyCode.R))
		{
			if (m_rightItem == null && m_leftItem == null) ShowHandItems();
			else if (!InAttack()) HideHandItems();
		}
		PlayerAttackInput(dt);
	}

	/// <summary>Whether the keyboard and mouse drive this player now.</summary>
	public bool TakeInput() => this == m_localPlayer && IsOwner() && !IsDead() && !InventoryGui.IsVisible();

	/// <summary>This step's controls. movedir is x to the right and z ahead of the look direction.</summary>
	public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
		bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
	{
		Vector3 forward = Vector3.ProjectOnPlane(m_lookDir, Vector3.up);
		forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
		m_moveDir = forward * movedir.z + Vector3.Cross(Vector3.up, forward) * movedir.x;
		m_attack = attack;
		m_attackHold = attackHold;
		m_secondaryAttack = secondaryAttack;
		m_secondaryAttackHold = secondaryAttackHold;
		m_blocking = blockHold;
		m_run = run;
	}

	/// <summary>A bow draws while the attack is held and shoots when let go; other weapons queue a
	/// pressed attack for half a second and start it as soon as they can. A press is used up here.</summary>
	public void PlayerAttackInput(float dt)
	{
		Attack primary = GetCurrentWeapon()?.m_shared.m_attack;
		if (primary != null && primary.m_bowDraw)
		{
			m_queuedAttackTimer = m_queuedSecondAttackTimer = 0f;
			if (m_attackHold)
			{
				if (!InAttack()) m_attackDrawTime += dt;
			}
			else if (m_attackDrawTime > 0f)
			{
				StartAttack(null, false);
				m_attackDrawTime = 0f;
			}
		}
		else
		{
			m_attackDrawTime = 0f;
			if (m_attack)
			{
				m_queuedAttackTimer = 0.5f;
				m_queuedSecondAttackTimer = 0f;
			}
			if (m_secondaryAttack)
			{
				m_queuedSecondAttackTimer = 0.5f;
				m_queuedAttackTimer = 0f;
			}
			m_queuedAttackTimer -= dt;
			m_queuedSecondAttackTimer -= dt;
			if (m_queuedAttackTimer > 0f && StartAttack(null, false)) m_queuedAttackTimer = 0f;
			if (m_queuedSecondAttackTimer > 0f && StartAttack(null, true)) m_queuedSecondAttackTimer = 0f;
		}
		m_attack = m_secondaryAttack = false;
	}

	public bool IsDrawingBow() => m_attackDrawTime > 0f;

	/// <summary>The player faces where the camera looks while attacking, drawing or blocking.</summary>
	public override bool AlwaysRotateCamera() =>
		(GetCurrentWeapon() != null && m_currentAttack != null && m_lastCombatTimer < 1f && m_currentAttack.m_attackType != Attack.AttackType.None)
		|| IsDrawingBow() || m_blocking;

	/// <summary>Running costs stamina; without it the player walks.</summary>
	public override bool CheckRun(Vector3 moveDir, float dt)
	{
		if (!base.CheckRun(moveDir, dt) || !HaveStamina(m_runStaminaDrain * dt)) return false;
		UseStamina(m_runStaminaDrain * dt);
		return true;
	}

	public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
	{
		transform.position = pos;
		transform.rotation = rot;
		return true;
	}

	/// <summary>The player falls; the body stays (no tombstone or respawn here).</summary>
	public override void OnDeath()
	{
		m_dead = true;
		m_attackDrawTime = 0f;
		if (m_currentAttack != null) m_currentAttack.Stop();
	}

	public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
	{
		if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
	}

	// ------------------------------------------------------------------ stamina and skills

	public float GetStamina() => m_stamina;
	public override bool HaveStamina(float amount = 0f) => m_stamina > amount;

	public override void UseStamina(float stamina)
	{
		if (stamina <= 0f) return;
		m_stamina = Mathf.Max(0f, m_stamina - stamina);
		m_staminaRegenTimer = m_staminaRegenDelay;
	}

	public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
	{
		if (m_skills != null) m_skills.RaiseSkill(skill, value);
	}

	public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;

	// ------------------------------------------------------------------ crafting

	public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
	public CraftingStation GetCurrentCraftingStation() => m_currentStation;

	private void OnInventoryChanged()
	{
		foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
	}

	/// <summary>To discover a recipe the player must know its materials; to craft it, be at its
	/// station of the level asked and carry its materials.</summary>
	public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
	{
		if (recipe == null) return false;
		if (!discover)
		{
			CraftingStation required = recipe.GetRequiredStation(qualityLevel);
			if (required != null && (m_currentStation == null || m_currentStation.m_name != required.m_name
				|| m_currentStation.GetLevel() < recipe.GetRequiredStationLevel(qualityLevel)))
				return false;
		}
		return HaveRequirementItems(recipe, discover, qualityLevel, amount);
	}

	public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
	{
		foreach (Piece.Requirement req in piece.m_resources)
		{
			if (req == null || req.m_resItem == null) continue;
			string name = req.m_resItem.m_itemData.m_shared.m_name;
			if (discover ? req.m_amount > 0 && !m_knownMaterial.Contains(name)
				: m_inventory.CountItems(name) < req.GetAmount(qualityLevel) * amount)
				return false;
		}
		return true;
	}

	public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
	{
		foreach (Piece.Requirement req in requirements)
		{
			int amount = req != null && req.m_resItem != null ? req.GetAmount(qualityLevel) * multiplier : 0;
			if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
		}
	}
}
