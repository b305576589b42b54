using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CityDrive.Detour
{
    /// <summary>
    /// Makes every call of a method run another one with the same arguments, this included, until
    /// it is reverted. The patching is Harmony's: the original's body is replaced by a call of the
    /// detour.
    /// </summary>
    public static class RedirectionHelper
    {
        private static readonly Harmony harmony = new Harmony("CityDrive.Detour");
        private static readonly Dictionary<MethodBase, MethodInfo> detours = new Dictionary<MethodBase, MethodInfo>();

        public static RedirectCallsState RedirectCalls(MethodInfo original, MethodInfo detour)
        {
            detours[original] = detour;
            harmony.Patch(original, transpiler: new HarmonyMethod(typeof(RedirectionHelper).GetMethod(nameof(CallDetour), BindingFlags.NonPublic | BindingFlags.Static)));
            return new RedirectCallsState();
        }

        public static void RevertRedirect(MethodInfo original, RedirectCallsState state)
        {
            harmony.Unpatch(original, HarmonyPatchType.Transpiler, harmony.Id);
            detours.Remove(original);
        }

        private static IEnumerable<CodeInstruction> CallDetour(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            int count = original.GetParameters().Length + (original.IsStatic ? 0 : 1);
            for (int i = 0; i < count; i++)
                yield return new CodeInstruction(OpCodes.Ldarg, (short)i);
            yield return new CodeInstruction(OpCodes.Call, detours[original]);
            yield return new CodeInstruction(OpCodes.Ret);
        }
    }
}
