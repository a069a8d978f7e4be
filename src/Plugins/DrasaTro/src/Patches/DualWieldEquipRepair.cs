/*
 * Patches Humanoid.EquipItem so that it calls the Dual Wield mod's CheckDualOneHandedWeaponEquip,
 * if reflection can find that mod. Each instruction is reduced to a coarse IlOp and the list goes
 * to DualWieldWindow.Repair. The output is rebuilt by walking the repaired list beside the
 * originals: an operation equal to the next original reuses it, and any other is emitted fresh.
 * Whenever the two lists fail to line up, the original IL is kept.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using DrasaTro.Core;
using HarmonyLib;

namespace DrasaTro;

/// <summary>
/// Restores Dual Wield's offhand equip check inside Humanoid.EquipItem.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
static class DualWieldEquipRepair
{
    /// <summary>
    /// Priority.Last makes Harmony apply this transpiler after the others on the method, so it sees
    /// their output.
    /// </summary>
    [HarmonyPriority(Priority.Last), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var offhand = FindOffhand();
        var source = new List<CodeInstruction>(instructions);
        if (offhand is null) return source;
        var operations = new List<IlOp>(source.Count);
        for (var i = 0; i < source.Count; i++) operations.Add(Map(source[i]));
        var repaired = DualWieldWindow.Repair(operations);
        // A count equal to the input is taken to mean nothing was inserted, so the original list
        // is returned.
        if (repaired.Count == operations.Count) return source;
        var result = new List<CodeInstruction>(repaired.Count);
        // Holds the operand of the latest original Bne_Un. Emitted Brtrue jumps reuse this label,
        // and it stays null if none came before.
        object? branch = null;
        var next = 0;
        for (var i = 0; i < repaired.Count; i++)
        {
            // Reusing the original keeps its labels and real operand, which Map discards.
            if (next < source.Count && Map(source[next]).Equals(repaired[i]))
            {
                result.Add(source[next]);
                if (source[next].opcode == OpCodes.Bne_Un) branch = source[next].operand;
                next++;
                continue;
            }
            // An emitted Call always targets the offhand check, whatever name was recorded.
            result.Add(Emit(repaired[i], branch, offhand));
        }
        // Any unmatched originals would be dropped from the output, so the patch gives up.
        if (next != source.Count)
        {
            Plugin.Log.LogWarning("Dual Wield offhand repair did not consume Humanoid.EquipItem. Left the method unchanged.");
            return source;
        }
        Plugin.Log.LogInfo("Restored Dual Wield offhand equip on Humanoid.EquipItem.");
        return result;
    }

    static MethodInfo? FindOffhand()
    {
        var owner = AccessTools.TypeByName("DualWield.DualWield");
        if (owner is null) return null;
        var type = AccessTools.Inner(owner, "Patch_Humanoid_EquipItem");
        return type is null ? null : AccessTools.DeclaredMethod(type, "CheckDualOneHandedWeaponEquip");
    }

    /// <summary>
    /// Branch targets are compared by their ToString text. Unlisted opcodes all become Other.
    /// </summary>
    static IlOp Map(CodeInstruction instruction)
    {
        if (instruction.opcode == OpCodes.Ldarg_0) return new IlOp(IlOpKind.Arg0, null);
        if (instruction.opcode == OpCodes.Ldarg_1) return new IlOp(IlOpKind.Arg1, null);
        if (instruction.opcode == OpCodes.Ldarg_2) return new IlOp(IlOpKind.Arg2, null);
        if (instruction.opcode == OpCodes.Ldc_I4_3) return new IlOp(IlOpKind.ModeThree, null);
        if (instruction.opcode == OpCodes.Bne_Un) return new IlOp(IlOpKind.BranchIfNotEqual, OperandName(instruction.operand));
        if (instruction.opcode == OpCodes.Brtrue) return new IlOp(IlOpKind.BranchIfTrue, OperandName(instruction.operand));
        if (instruction.opcode == OpCodes.Call && instruction.operand is MethodInfo method) return new IlOp(IlOpKind.Call, method.Name);
        return new IlOp(IlOpKind.Other, null);
    }

    /// <summary>
    /// ModeThree, Other and any other kind without a case here are emitted as Nop.
    /// </summary>
    static CodeInstruction Emit(IlOp operation, object? branch, MethodInfo offhand) => operation.Kind switch
    {
        IlOpKind.Arg0 => new CodeInstruction(OpCodes.Ldarg_0),
        IlOpKind.Arg1 => new CodeInstruction(OpCodes.Ldarg_1),
        IlOpKind.Arg2 => new CodeInstruction(OpCodes.Ldarg_2),
        IlOpKind.Call => new CodeInstruction(OpCodes.Call, offhand),
        IlOpKind.BranchIfTrue => new CodeInstruction(OpCodes.Brtrue, branch),
        _ => new CodeInstruction(OpCodes.Nop),
    };

    static string? OperandName(object? operand) => operand?.ToString();
}
