// Stand-in for Valheim's ZRoutedRpc: routed calls go straight to the handlers registered in this process.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

public class ZRoutedRpc
{
	public static ZRoutedRpc instance;
	public static long Everybody = 0L;

	private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

	public ZRoutedRpc(bool server)
	{
		instance = this;
	}

	public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
	public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

	// Every peer, the server and any one peer are this process: the handler runs now.
	public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
	{
		if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f))
		{
			RpcCall.Invoke(f, ZDOMan.GetSessionID(), parameters);
		}
	}
}

// Calls an RPC handler as a receiving peer would: the sender first, then the parameters as they
// arrive (a package is read from its start, numbers take the handler's type).
internal static class RpcCall
{
	public static void Invoke(Delegate f, long sender, object[] parameters)
	{
		Type[] types = Array.ConvertAll(f.GetType().GetMethod("Invoke").GetParameters(), p => p.ParameterType);
		object[] args = new object[types.Length];
		args[0] = sender;
		for (int i = 1; i < types.Length; i++)
		{
			object value = parameters != null && i - 1 < parameters.Length ? parameters[i - 1] : null;
			if (value is ZPackage pkg)
			{
				value = new ZPackage(pkg.GetArray());
			}
			else if (value != null && !types[i].IsInstanceOfType(value) && value is IConvertible)
			{
				value = Convert.ChangeType(value, types[i]);
			}
			args[i] = value;
		}
		try
		{
			f.DynamicInvoke(args);
		}
		catch (TargetInvocationException e) when (e.InnerException != null)
		{
			ExceptionDispatchInfo.Capture(e.InnerException).Throw();
		}
	}
}
