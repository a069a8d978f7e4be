using System;
using System.Collections.Generic;

namespace DrasaTro.Core;

/// <summary>
/// Whether a reset may start now, and if not, the whole seconds left.
/// </summary>
public record struct CooldownDecision(bool Allowed, int RemainingSeconds);

/// <summary>
/// Remembers each player's last allowed reset and holds the next one back for the cooldown.
/// </summary>
public sealed class CooldownLedger
{
    readonly Dictionary<long, DateTimeOffset> _lastStart = new();

    /// <summary>
    /// Refuses a player whose last allowed start is younger than the cooldown; 0 minutes never limits.
    /// </summary>
    public CooldownDecision TryStart(long playerId, DateTimeOffset now, int cooldownMinutes)
    {
        if (cooldownMinutes > 0 && _lastStart.TryGetValue(playerId, out var last))
        {
            var remaining = last.AddMinutes(cooldownMinutes) - now;
            if (remaining > TimeSpan.Zero) return new CooldownDecision(false, (int)Math.Ceiling(remaining.TotalSeconds));
        }
        _lastStart[playerId] = now;
        return new CooldownDecision(true, 0);
    }
}
