// Stand-in for one overload of the mod loader's Harmony fork, which is not served here: Lib.Harmony
// has no PatchAll(Type), so this hands the class on to Lib.Harmony's own class processor.
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAll
    {
        public static void PatchAll(this Harmony harmony, Type type) { harmony.CreateClassProcessor(type).Patch(); }
    }
}
