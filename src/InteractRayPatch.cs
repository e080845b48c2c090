/*
 * Rewrites two PlayerControllerB methods through Harmony transpilers so the interaction ray and
 * its reach come from RayBack. In each method, the single new Ray stored into interactRay is
 * replaced by a call. The Ray's constructor arguments stay on the stack, so the call receives them
 * followed by the player and its return value is what the next stfld stores. Right after the
 * single load of grabDistance, the player is pushed and a reach method is called with the loaded
 * value, leaving its result in its place. Hover tips and grabbing use separate RayBack methods. If
 * either site is missing, appears twice, or rewriting throws, the method stays unchanged and a
 * message is logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace FirstPersonView;

// Redirects the origin and length of the interaction ray used for hover tips and for grabbing.
// Only the two ray operands change.
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class InteractRayPatch {
    /// <summary>
    /// Reflection handles resolved once when the class loads, then shared by both transpilers.
    /// </summary>
    private static readonly FieldInfo GrabDistance = AccessTools.Field(typeof(PlayerControllerB), "grabDistance");
    private static readonly FieldInfo InteractRay = AccessTools.Field(typeof(PlayerControllerB), "interactRay");
    private static readonly MethodInfo RayMethod = AccessTools.Method(typeof(RayBack), nameof(RayBack.GetRay));
    private static readonly MethodInfo ReachMethod = AccessTools.Method(typeof(RayBack), nameof(RayBack.GetReach));
    private static readonly MethodInfo HoverRayMethod = AccessTools.Method(typeof(RayBack), nameof(RayBack.GetHoverRay));
    private static readonly MethodInfo HoverReachMethod = AccessTools.Method(typeof(RayBack), nameof(RayBack.GetHoverReach));

    [HarmonyPatch(nameof(PlayerControllerB.SetHoverTipAndCurrentInteractTrigger))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> SetHoverTipAndCurrentInteractTrigger_Transpiler(IEnumerable<CodeInstruction> instructions)
        => Patch(instructions, nameof(PlayerControllerB.SetHoverTipAndCurrentInteractTrigger), HoverRayMethod, HoverReachMethod);

    [HarmonyPatch(nameof(PlayerControllerB.BeginGrabObject))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> BeginGrabObject_Transpiler(IEnumerable<CodeInstruction> instructions)
        => Patch(instructions, nameof(PlayerControllerB.BeginGrabObject), RayMethod, ReachMethod);

    private static List<CodeInstruction> Patch(
        IEnumerable<CodeInstruction> instructions,
        string method,
        MethodInfo rayMethod,
        MethodInfo reachMethod) {
        var code = new List<CodeInstruction>(instructions);

        try {
            int rayConstruction = FindOne(code, IsRay);
            int reachLoad = FindOne(code, IsReach);
            if (rayConstruction < 0 || reachLoad < 0) {
                Plugin.Log.LogWarning($"Could not patch the interaction ray in {method}.");
                return code;
            }

            // Capacity grows by 3: the ray site turns one instruction into two, and the reach site
            // adds two.
            var rewritten = new List<CodeInstruction>(code.Count + 3);
            for (int i = 0; i < code.Count; i++) {
                CodeInstruction instruction = code[i];

                if (i == rayConstruction) {
                    // Keep any labels and exception region on the replacement, so control flow that
                    // targets the construction site still reaches its replacement.
                    rewritten.Add(new CodeInstruction(OpCodes.Ldarg_0) { labels = instruction.labels, blocks = instruction.blocks });
                    rewritten.Add(new CodeInstruction(OpCodes.Call, rayMethod));
                } else {
                    rewritten.Add(instruction);

                    // Inserted after the original load, so the grabDistance value is already on
                    // the stack when the reach method is called.
                    if (i == reachLoad) {
                        rewritten.Add(new CodeInstruction(OpCodes.Ldarg_0));
                        rewritten.Add(new CodeInstruction(OpCodes.Call, reachMethod));
                    }
                }
            }

            return rewritten;
        } catch (Exception ex) {
            Plugin.Log.LogError($"Interaction ray patch failed in {method}.\n{ex}");
            // The untouched copy is returned, so the game method runs as before.
            return code;
        }
    }

    // Matching must find exactly one site, or the patch is refused.
    private static int FindOne(List<CodeInstruction> code, Func<List<CodeInstruction>, int, bool> match) {
        // Scanning goes on after the first hit only to detect a second: hits at 5 and 9 give -1, a
        // single hit at 5 gives 5, none gives -1.
        int found = -1;
        for (int i = 0; i < code.Count; i++) {
            if (!match(code, i)) {
                continue;
            }
            if (found >= 0) {
                return -1;
            }
            found = i;
        }

        return found;
    }

    // `new Ray(...)` followed by `stfld interactRay`
    private static bool IsRay(List<CodeInstruction> code, int index) {
        // The bounds check keeps index + 1 valid before the next instruction is inspected.
        if (code[index].opcode != OpCodes.Newobj
            || code[index].operand is not ConstructorInfo constructor
            || constructor.DeclaringType != typeof(Ray)
            || index + 1 >= code.Count) {
            return false;
        }

        return code[index + 1].StoresField(InteractRay);
    }

    private static bool IsReach(List<CodeInstruction> code, int index)
        => code[index].LoadsField(GrabDistance);
}
