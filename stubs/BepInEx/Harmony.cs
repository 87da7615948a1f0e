// Stand-in for the one HarmonyX member that Lib.Harmony 2.4.3 lacks: UnpatchSelf removes every patch made
// under this Harmony instance's id.
namespace HarmonyLib
{
    public static class HarmonyXStandIn
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
