using System;

namespace DrasaTro.Core;

/// <summary>
/// When to ask before a reset, in the order of the Require confirmation setting's values.
/// </summary>
public enum ConfirmationMode
{
    Always,
    OnNearbyActivity,
    Never,
}

public enum ResetDecision
{
    Block,
    Ask,
    Proceed,
}

/// <summary>
/// The rules of a player dungeon reset that need no game: the command, the settings' values and the decision.
/// </summary>
public static class LocationResetRules
{
    const string Command = "resetdungeon";
    public const float MinSearchRadius = 1f;
    public const float MaxSearchRadius = 100f;
    /// <summary>
    /// The order must match ConfirmationMode, because an index here is cast straight to the enum.
    /// </summary>
    static readonly string[] ConfirmationValues = { "Always", "On nearby activity", "Never" };

    public static bool IsResetDungeonCommand(string? text) =>
        string.Equals(text?.Trim(), Command, StringComparison.OrdinalIgnoreCase);

    public static bool TryParseConfirmation(string? value, out ConfirmationMode mode)
    {
        // Exact, case-sensitive match; null is not in the array, so it gives -1.
        var index = Array.IndexOf(ConfirmationValues, value);
        // On failure, mode is left as Always, the enum's zero value.
        mode = index < 0 ? default : (ConfirmationMode)index;
        return index >= 0;
    }

    public static float ClampSearchRadius(float radius) => Math.Clamp(radius, MinSearchRadius, MaxSearchRadius);

    /// <summary>
    /// A player in the area blocks; Always asks, On nearby activity asks when there is activity; else go ahead.
    /// </summary>
    public static ResetDecision Decide(bool playersInArea, bool nearbyActivity, ConfirmationMode mode)
    {
        // A player in the area blocks even when the mode is Never.
        if (playersInArea) return ResetDecision.Block;
        if (mode == ConfirmationMode.Always || (mode == ConfirmationMode.OnNearbyActivity && nearbyActivity))
            return ResetDecision.Ask;
        return ResetDecision.Proceed;
    }
}
