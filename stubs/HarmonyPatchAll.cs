// Stand-in for HarmonyX's PatchAll(Type), which the real Lib.Harmony lacks: it hands on to Lib.Harmony's
// class processor, which applies the [HarmonyPatch] attributes of that one class.
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAllExtension
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
