// Stand-in for the one call of HarmonyX, the Harmony build that ships with BepInEx, that Lib.Harmony
// lacks: PatchAll of a single class, handed on to Lib.Harmony's class processor.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
