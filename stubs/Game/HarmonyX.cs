// Stand-in for the one HarmonyX member the plugin calls (BepInEx ships HarmonyX; Lib.Harmony lacks it).
namespace HarmonyLib {
  public static class HarmonyX {
    /// <summary>Removes every patch made under this instance's id.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
  }
}
