// Stand-in for Valheim's Game: the running game's start and its location discovery.
using UnityEngine;

public class Game : MonoBehaviour
{
	public static Game instance;

	public void Awake()
	{
		instance = this;
	}

	private void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	// The game starts: its network handlers are registered.
	public void Start()
	{
		ZRoutedRpc.instance?.Register<string, int, Vector3, bool>("DiscoverLocationRespons", RPC_DiscoverLocationResponse);
	}

	// The server finds the location of that name closest to point (or every one of them) and answers
	// the asking peer, who pins it on the map.
	public void DiscoverClosestLocation(string name, Vector3 point, string pinName, int pinType, bool showMap = true, bool discoverAll = false)
	{
		ZoneSystem zones = ZoneSystem.instance;
		if (zones == null || ZRoutedRpc.instance == null)
		{
			return;
		}
		if (discoverAll)
		{
			foreach (ZoneSystem.LocationInstance location in zones.GetLocationList())
			{
				if (location.m_location != null && location.m_location.m_prefabName == name)
				{
					ZRoutedRpc.instance.InvokeRoutedRPC(ZDOMan.GetSessionID(), "DiscoverLocationRespons", pinName, pinType, location.m_position, showMap);
				}
			}
		}
		else if (zones.FindClosestLocation(name, point, out ZoneSystem.LocationInstance closest))
		{
			ZRoutedRpc.instance.InvokeRoutedRPC(ZDOMan.GetSessionID(), "DiscoverLocationRespons", pinName, pinType, closest.m_position, showMap);
		}
	}

	private void RPC_DiscoverLocationResponse(long sender, string pinName, int pinType, Vector3 pos, bool showMap)
	{
		if (Minimap.instance != null)
		{
			Minimap.instance.DiscoverLocation(pos, (Minimap.PinType)pinType, pinName, showMap);
		}
	}
}
