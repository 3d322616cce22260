// Stand-in for Unity's UnityEngine.Rendering enums.
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off = 0, On = 1 }
