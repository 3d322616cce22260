// Stand-in for Valheim's ZNet: this process is the server, the owner of everything and the only client.
using System;
using UnityEngine;

public class ZNet : MonoBehaviour
{
	public static ZNet instance;

	// Network time in seconds since the world began; it runs with the frames.
	private double m_netTime;

	private void Awake()
	{
		instance = this;
		new ZRoutedRpc(IsServer());
		new ZDOMan(512);
	}

	private void Update()
	{
		m_netTime += Time.deltaTime;
	}

	private void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	public bool IsServer() => true;

	public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
}
