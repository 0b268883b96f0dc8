// Stand-in for the two HarmonyX members that the plug-in calls and Lib.Harmony lacks; Lib.Harmony does
// the patching.
using System;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
