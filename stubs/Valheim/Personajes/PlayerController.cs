// Stand-in for Valheim's PlayerController: each physics step turns the keyboard and mouse into the
// player's controls (W A S D move, left shift runs, left mouse attacks, middle mouse is the
// secondary attack, right mouse blocks). Without one on the player, SetControls is the way in.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
	private Player m_character;

	private void Awake() => m_character = GetComponent<Player>();

	private void FixedUpdate()
	{
		if (m_character == null || !m_character.IsOwner()) return;
		bool input = m_character.TakeInput();
		bool Key(KeyCode k) => input && Input.GetKey(k);
		bool Down(KeyCode k) => input && Input.GetKeyDown(k);
		Vector3 move = new Vector3((Key(KeyCode.D) ? 1f : 0f) - (Key(KeyCode.A) ? 1f : 0f), 0f, (Key(KeyCode.W) ? 1f : 0f) - (Key(KeyCode.S) ? 1f : 0f));
		m_character.SetControls(move, Down(KeyCode.Mouse0), Key(KeyCode.Mouse0), Down(KeyCode.Mouse2), Key(KeyCode.Mouse2),
			Down(KeyCode.Mouse1), Key(KeyCode.Mouse1), false, false, Key(KeyCode.LeftShift), false);
	}
}
