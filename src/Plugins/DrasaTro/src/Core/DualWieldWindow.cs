using System.Collections.Generic;
using System.Linq;

namespace DrasaTro.Core;

/// <summary>
/// Finds the one-handed item-type test in Humanoid.EquipItem and puts Dual Wield's offhand call back after it.
/// </summary>
public static class DualWieldWindow
{
    const string OffhandCheck = "CheckDualOneHandedWeaponEquip";

    /// <summary>
    /// After each window (Arg1, Other ops, ModeThree, BranchIfNotEqual) not already followed by the offhand call,
    /// inserts Arg0, Arg1, Arg2, Call, BranchIfTrue to the same target. Nothing to insert keeps the count.
    /// </summary>
    public static List<IlOp> Repair(List<IlOp> operations)
    {
        var repaired = new List<IlOp>(operations);
        for (var i = repaired.Count - 1; i >= 0; i--)
        {
            if (!ClosesWindow(repaired, i)) continue;
            var call = OffhandCall(repaired[i].Operand);
            if (!repaired.Skip(i + 1).Take(call.Length).SequenceEqual(call)) repaired.InsertRange(i + 1, call);
        }
        return repaired;
    }

    static bool ClosesWindow(List<IlOp> operations, int branch)
    {
        if (branch < 2 || operations[branch].Kind != IlOpKind.BranchIfNotEqual ||
            operations[branch - 1].Kind != IlOpKind.ModeThree) return false;
        var start = branch - 2;
        while (start > 0 && operations[start].Kind == IlOpKind.Other) start--;
        return operations[start].Kind == IlOpKind.Arg1;
    }

    static IlOp[] OffhandCall(string? target) => new[]
    {
        new IlOp(IlOpKind.Arg0, null),
        new IlOp(IlOpKind.Arg1, null),
        new IlOp(IlOpKind.Arg2, null),
        new IlOp(IlOpKind.Call, OffhandCheck),
        new IlOp(IlOpKind.BranchIfTrue, target),
    };
}
