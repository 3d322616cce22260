// Stand-in for Unity's Animator and animation assets: no animation; the Animator keeps its parameters and speed as data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine;

public enum AnimatorCullingMode { AlwaysAnimate = 0}
public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

public class AnimatorControllerParameter
{
    public string name { get; set; } = "";
    public int nameHash => Animator.StringToHash(name);
    public AnimatorControllerParameterType type { get; set; }
    internal float m_Value;
}

public sealed class AnimationClip : Object
{
}

public class RuntimeAnimatorController : Object
{
    internal AnimationClip[] m_Clips = new AnimationClip[0];
    public AnimationClip[] animationClips => (AnimationClip[])m_Clips.Clone();
}

// Without a base controller, the stand-in takes the override pairs' clips as the controller's clips.
public class AnimatorOverrideController : RuntimeAnimatorController
{
    public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        => m_Clips = overrides.Select(p => p.Value ?? p.Key).ToArray();
}

public class Animator : Behaviour
{
    private static readonly Dictionary<int, string> s_Names = new();
    private List<AnimatorControllerParameter> m_Parameters = new();

    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    public float speed { get; set; } = 1f;
    public AnimatorCullingMode cullingMode { get; set; }
    // A Set* call on a name the Animator does not have yet adds the parameter.
    public AnimatorControllerParameter[] parameters => m_Parameters.ToArray();

    // CRC-32 of the name, as in Unity.
    public static int StringToHash(string name)
    {
        uint crc = 0xFFFFFFFFu;
        foreach (byte b in Encoding.UTF8.GetBytes(name))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? crc >> 1 ^ 0xEDB88320u : crc >> 1;
        }
        int hash = (int)~crc;
        lock (s_Names) s_Names[hash] = name;
        return hash;
    }

    private AnimatorControllerParameter Param(int hash, AnimatorControllerParameterType type)
    {
        var p = m_Parameters.FirstOrDefault(x => x.nameHash == hash);
        if (p == null)
        {
            lock (s_Names) m_Parameters.Add(p = new AnimatorControllerParameter { name = s_Names.GetValueOrDefault(hash, hash.ToString()), type = type });
        }
        return p;
    }
    /// <summary>
    /// A name the Animator lacks reads as 0 here without any message, while Unity logs a warning
    /// that the parameter does not exist.
    /// </summary>
    private float Get(int hash) => m_Parameters.FirstOrDefault(x => x.nameHash == hash)?.m_Value ?? 0f;

    public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
    public void SetBool(int id, bool value) => Param(id, AnimatorControllerParameterType.Bool).m_Value = value ? 1f : 0f;
    public bool GetBool(string name) => GetBool(StringToHash(name));
    public bool GetBool(int id) => Get(id) != 0f;
    public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
    public void SetFloat(int id, float value) => Param(id, AnimatorControllerParameterType.Float).m_Value = value;
    public void SetFloat(int id, float value, float dampTime, float deltaTime)
    {
        var p = Param(id, AnimatorControllerParameterType.Float);
        p.m_Value = dampTime > 0f ? Mathf.Lerp(p.m_Value, value, deltaTime / dampTime) : value;
    }
    public void SetInteger(int id, int value) => Param(id, AnimatorControllerParameterType.Int).m_Value = value;
    public int GetInteger(int id) => (int)Get(id);
    public void SetTrigger(string name) => SetTrigger(StringToHash(name));
    /// <summary>
    /// The trigger stays at 1 here because no state machine consumes it, while in Unity a trigger
    /// is reset when a transition uses it.
    /// </summary>
    public void SetTrigger(int id) => Param(id, AnimatorControllerParameterType.Trigger).m_Value = 1f;
}
