// Stand-in for two members of the Harmony fork that BepInEx ships, which Lib.Harmony 2.4.3 lacks;
// both hand on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Patches the one annotated class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes only this instance's patches (UnpatchAll(null) would remove every owner's).</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
