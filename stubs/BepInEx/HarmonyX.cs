// Stand-in for the part of HarmonyX (the Harmony that BepInEx ships) that NuGet's Lib.Harmony
// lacks: Harmony.UnpatchSelf.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes only the patches made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
