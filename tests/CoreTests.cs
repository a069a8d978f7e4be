/*
 * Checks the game-free rules directly: DualWieldWindow.Repair on short IlOp lists, CooldownLedger
 * with fixed instants, and the command, confirmation, radius and decision rules of a reset.
 */
using System;
using System.Collections.Generic;
using DrasaTro.Core;
using Xunit;
using static DrasaTro.Core.IlOpKind;

public class CoreTests
{
    static IlOp Op(IlOpKind kind, string? operand = null) => new(kind, operand);

    /// <summary>
    /// The shape ClosesWindow looks for: Arg1, any Others, ModeThree, then a branch whose target
    /// the inserted BranchIfTrue reuses.
    /// </summary>
    static readonly IlOp[] OneHandedTest = { Op(Arg1), Op(Other), Op(Other), Op(ModeThree), Op(BranchIfNotEqual, "shield") };
    static readonly IlOp[] OffhandCall = { Op(Arg0), Op(Arg1), Op(Arg2), Op(Call, "CheckDualOneHandedWeaponEquip"), Op(BranchIfTrue, "shield") };

    [Fact]
    public void Repair_puts_the_offhand_call_after_the_one_handed_test_once()
    {
        // The trailing Arg0 shows the call lands right after the branch, not at the end.
        var method = new List<IlOp>(OneHandedTest) { Op(Arg0) };
        var repaired = DualWieldWindow.Repair(method);

        Assert.Equal([.. OneHandedTest, .. OffhandCall, Op(Arg0)], repaired);
        // A second pass adds nothing, as the five ops after the branch already match the call.
        Assert.Equal(repaired.Count, DualWieldWindow.Repair(repaired).Count);
    }

    [Fact]
    public void Repair_leaves_a_method_without_the_one_handed_test_alone()
    {
        var shieldTest = new List<IlOp> { Op(Arg1), Op(Other), Op(Other), Op(BranchIfNotEqual, "tail") };
        // The scan back from ModeThree stops at Arg0 in the first slot, not Arg1, so nothing is
        // inserted.
        var otherArgument = new List<IlOp> { Op(Arg0), Op(Other), Op(ModeThree), Op(BranchIfNotEqual, "tail") };

        Assert.Equal(shieldTest, DualWieldWindow.Repair(shieldTest));
        Assert.Equal(otherArgument, DualWieldWindow.Repair(otherArgument));
    }

    [Fact]
    public void Cooldown_refuses_with_the_seconds_left_rounded_up_for_that_player_only()
    {
        var ledger = new CooldownLedger();
        var now = DateTimeOffset.UnixEpoch;

        Assert.True(ledger.TryStart(1, now, 10).Allowed);
        // 1.5 seconds into a 10-minute cooldown 598.5 seconds remain, rounded up to 599.
        Assert.Equal(new CooldownDecision(false, 599), ledger.TryStart(1, now.AddSeconds(1.5), 10));
        Assert.True(ledger.TryStart(2, now.AddSeconds(1), 10).Allowed);
        // At exactly 10 minutes the remainder is zero, not above it, so the start passes.
        Assert.True(ledger.TryStart(1, now.AddMinutes(10), 10).Allowed);
    }

    [Fact]
    public void Cooldown_of_zero_minutes_never_limits()
    {
        var ledger = new CooldownLedger();
        ledger.TryStart(1, DateTimeOffset.UnixEpoch, 10);

        // Zero minutes skips the lookup, though player 1 started at this same instant.
        Assert.True(ledger.TryStart(1, DateTimeOffset.UnixEpoch, 0).Allowed);
    }

    /// <summary>
    /// Trim and case-insensitive comparison accept the second case; inner spaces, extra words and
    /// empty text fail.
    /// </summary>
    [Theory]
    [InlineData("resetdungeon", true)]
    [InlineData("  ResetDungeon ", true)]
    [InlineData("reset dungeon", false)]
    [InlineData("resetdungeon now", false)]
    [InlineData("", false)]
    public void Only_the_word_resetdungeon_is_the_command(string text, bool command) =>
        Assert.Equal(command, LocationResetRules.IsResetDungeonCommand(text));

    [Fact]
    public void Confirmation_takes_the_three_setting_values_only()
    {
        Assert.True(LocationResetRules.TryParseConfirmation("Always", out var always));
        Assert.True(LocationResetRules.TryParseConfirmation("On nearby activity", out var nearby));
        Assert.True(LocationResetRules.TryParseConfirmation("Never", out var never));
        // Each value's position in the setting list is its enum number.
        Assert.Equal([ConfirmationMode.Always, ConfirmationMode.OnNearbyActivity, ConfirmationMode.Never], [always, nearby, never]);
        Assert.False(LocationResetRules.TryParseConfirmation("Sometimes", out _));
        Assert.False(LocationResetRules.TryParseConfirmation(null, out _));
    }

    [Fact]
    public void Search_radius_is_clamped_to_the_setting_range()
    {
        Assert.Equal(1f, LocationResetRules.ClampSearchRadius(0f));
        Assert.Equal(100f, LocationResetRules.ClampSearchRadius(500f));
    }

    /// <summary>
    /// Players in the area block even under Never; Never otherwise proceeds despite activity.
    /// </summary>
    [Theory]
    [InlineData(true, false, ConfirmationMode.Never, ResetDecision.Block)]
    [InlineData(false, false, ConfirmationMode.Always, ResetDecision.Ask)]
    [InlineData(false, true, ConfirmationMode.OnNearbyActivity, ResetDecision.Ask)]
    [InlineData(false, false, ConfirmationMode.OnNearbyActivity, ResetDecision.Proceed)]
    [InlineData(false, true, ConfirmationMode.Never, ResetDecision.Proceed)]
    public void Decide_blocks_on_players_and_asks_per_mode(bool players, bool activity, ConfirmationMode mode, ResetDecision expected) =>
        Assert.Equal(expected, LocationResetRules.Decide(players, activity, mode));
}
