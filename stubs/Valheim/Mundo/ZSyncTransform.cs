// Stand-in for Valheim's ZSyncTransform: the owner writes the object's position to its ZDO.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
	private ZNetView m_nview;

	private void Awake()
	{
		m_nview = GetComponent<ZNetView>();
	}

	private void LateUpdate()
	{
		if (m_nview == null || !m_nview.IsOwner())
		{
			return;
		}
		m_nview.GetZDO().SetPosition(transform.position);
	}
}
