/*
 * Harmony prefix on TechProto.UnlockFunctionText: for owned trade technologies it returns
 * translated unlock text and skips the game's method; otherwise the original runs.
 */
using MELROVAN.Core;
using HarmonyLib;

namespace MELROVAN.Runtime {
    [HarmonyPatch(typeof(TechProto), "UnlockFunctionText")]
    internal static class TradeTechnologyTextPatch {
        static bool Prefix(TechProto __instance, ref string __result) {
            TradeTechnology technology = TradeResearch.Find(__instance.ID);
            if (technology == null || !PrototypeOwnership.Owns("tech", __instance.ID, __instance)) return true;
            __result = TextLocalization.Translate(technology.UnlockText);
            return false;
        }
    }
}
