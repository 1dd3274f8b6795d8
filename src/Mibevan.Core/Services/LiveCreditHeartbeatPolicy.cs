/*
 * Decides whether credit heartbeats must be frequent. The result is true when the available
 * balance, or that balance minus unreported usage, is at most 60 s, and a null balance gives
 * false.
 */
using Mibevan.Core.Models;

namespace Mibevan.Core.Services;

public static class LiveCreditHeartbeatPolicy
{
    public const long LowBalanceThresholdMilliseconds = 60_000;
    public static readonly TimeSpan LocalCheckInterval = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan NormalHeartbeatInterval = TimeSpan.FromSeconds(60);
    public static bool RequiresFrequentHeartbeat(CreditBalance? balance, long unreportedMilliseconds)
    {
        if (balance is null) return false;
        var available = Math.Max(0, balance.AvailableMilliseconds);
        var unreported = Math.Max(0, unreportedMilliseconds);
        // With 90,000 available and 40,000 unreported, the projection is 50,000, which triggers
        // frequent heartbeats.
        var projected = available - Math.Min(available, unreported);
        return available <= LowBalanceThresholdMilliseconds || projected <= LowBalanceThresholdMilliseconds;
    }
}
