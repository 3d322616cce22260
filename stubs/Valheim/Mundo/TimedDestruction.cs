// Stand-in for Valheim's TimedDestruction: destroys its object m_timeout seconds after it is triggered.
using UnityEngine;

/// <summary>
/// After Trigger's deadline, Update destroys the object unless another peer owns it.
/// </summary>
public class TimedDestruction : MonoBehaviour
{
	public float m_timeout = 1f;
	public bool m_triggerOnAwake;

	private ZNetView m_nview;
	private float m_destroyTime = -1f;

	private void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		if (m_triggerOnAwake)
		{
			Trigger();
		}
	}

	public void Trigger()
	{
		m_destroyTime = Time.time + m_timeout;
	}

	private void Update()
	{
		if (m_destroyTime >= 0f && Time.time >= m_destroyTime)
		{
			m_destroyTime = -1f;
			DestroyNow();
		}
	}

	private void DestroyNow()
	{
		if (m_nview != null && m_nview.IsValid())
		{
			if (m_nview.IsOwner())
			{
				ZNetScene.instance.Destroy(gameObject);
			}
		}
		else
		{
			Object.Destroy(gameObject);
		}
	}
}
