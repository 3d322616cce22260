// Stand-in for Valheim's ZNetView: links a game object to its ZDO and runs its RPCs at once, locally.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
	// Set while a copy is made only for its data (Inventory.AddItem by name): it gets no ZDO.
	public static bool m_forceDisableInit;

	public bool m_persistent;
	public ZDO.ObjectType m_type;

	private ZDO m_zdo;
	private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

	private void Awake()
	{
		if (m_forceDisableInit || ZDOMan.instance == null)
		{
			return;
		}
		m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject.name).GetStableHashCode());
		if (ZNetScene.instance != null)
		{
			ZNetScene.instance.AddInstance(m_zdo, this);
		}
	}

	private void OnDestroy()
	{
		if (m_zdo != null && ZNetScene.instance != null)
		{
			ZNetScene.instance.RemoveInstance(m_zdo, this);
		}
	}

	public ZDO GetZDO() => m_zdo;

	public bool IsValid() => m_zdo != null && m_zdo.IsValid();

	public bool IsOwner() => IsValid() && m_zdo.IsOwner();

	public void ClaimOwnership()
	{
		if (IsValid())
		{
			m_zdo.SetOwner(ZDOMan.GetSessionID());
		}
	}

	public void ResetZDO() => m_zdo = null;

	public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
	public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

	// The owner, every peer or any one peer is this process: the handler runs now.
	public void InvokeRPC(long targetID, string method, params object[] parameters)
	{
		if (IsValid() && m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f))
		{
			RpcCall.Invoke(f, ZDOMan.GetSessionID(), parameters);
		}
	}

	public void InvokeRPC(string method, params object[] parameters)
	{
		InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : 0L, method, parameters);
	}

	public void Destroy()
	{
		if (ZNetScene.instance != null)
		{
			ZNetScene.instance.Destroy(gameObject);
		}
		else
		{
			UnityEngine.Object.Destroy(gameObject);
		}
	}
}
