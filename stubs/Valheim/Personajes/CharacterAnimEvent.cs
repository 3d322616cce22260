// Stand-in for Valheim's CharacterAnimEvent: beside the character's Animator it takes the
// animation's events: Speed sets the animator's speed, FreezeFrame holds it still a moment after a
// hit lands, and the physics step (CustomFixedUpdate) lets the hold run out.
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
	public Animator m_animator;
	public Character m_character;
	public float m_pauseTimer;

	private float m_pauseSpeed = 1f;

	private void Awake()
	{
		m_character = GetComponentInParent<Character>();
		m_animator = GetComponent<Animator>();
	}

	private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

	public void CustomFixedUpdate(float fixedDeltaTime)
	{
		if (m_pauseTimer <= 0f) return;
		m_pauseTimer -= fixedDeltaTime;
		if (m_pauseTimer <= 0f && m_animator != null) m_animator.speed = m_pauseSpeed;
	}

	public void Speed(float speedScale)
	{
		if (m_animator != null) m_animator.speed = speedScale;
	}

	public void FreezeFrame(float delay)
	{
		if (delay <= 0f || m_animator == null) return;
		if (m_pauseTimer <= 0f)
		{
			m_pauseSpeed = m_animator.speed > 0.01f ? m_animator.speed : 1f;
			m_animator.speed = 0.0001f;
		}
		m_pauseTimer = delay;
	}
}
