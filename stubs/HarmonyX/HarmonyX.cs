// Stand-in for the two HarmonyX members the plug-in uses that Lib.Harmony (the real Harmony here)
// lacks: [HarmonyWrapSafe] and Harmony.UnpatchSelf().
//
// HarmonyWrapSafe is kept plain: in HarmonyX it wraps each patch in a try/catch that logs and lets
// the game's method go on, but Lib.Harmony 2.4.3 has no such option and offers no cheap hook to add
// one (a finalizer would also swallow the game's own exceptions). So the attribute marks the patch
// classes and nothing more; an exception thrown in one of their patches reaches the patched method.
using System;

namespace HarmonyLib
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class HarmonyWrapSafe : Attribute
    {
    }

    public static class HarmonyXAdditions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
