// Stand-in for HarmonyX's Harmony.UnpatchSelf, which the real Lib.Harmony package lacks: it hands on
// to Lib.Harmony's UnpatchAll with this instance's own id, so other patchers' patches stay.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
