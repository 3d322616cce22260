// Stand-in for Valheim's ZSyncAnimation: sets the character's Animator parameters. One process is
// owner and only client, so setting them is all the syncing there is.
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
	public List<string> m_syncBools = new List<string>();
	public List<string> m_syncFloats = new List<string>();
	public List<string> m_syncInts = new List<string>();

	private Animator m_animator;

	private void Awake() => m_animator = GetComponentInChildren<Animator>();
	public void SetBool(string name, bool value) { if (m_animator != null) m_animator.SetBool(name, value); }
	public void SetFloat(string name, float value) { if (m_animator != null) m_animator.SetFloat(name, value); }
	public void SetTrigger(string name) { if (m_animator != null) m_animator.SetTrigger(name); }
}
