/*
 * Tracks capture liveness from non-synthetic audio timestamps to choose between doing nothing,
 * recovering or stopping, with all state guarded by one lock. Check grants one recovery, and a
 * later stall stops capture unless real audio has flowed without a 4 s gap for 10 s, which re-arms
 * recovery.
 */
namespace Mibevan.Core.Services;

public sealed class CaptureHealthState
{
    private readonly object gate = new();
    private long lastAudio;
    private bool requiresRecovery;
    private bool attempted;
    private long? stableSince;
    private long? lastRealAudio;
    public CaptureHealthState(long startedAt) { lastAudio = startedAt; }
    public void AudioReceived(long now, bool synthetic)
    {
        if (synthetic)
            return;

        lock (gate)
        {
            // A gap of 4 s or more between real audio restarts the stability window: audio at 0
            // and then at 5000 restarts it at 5000.
            if (stableSince is null || now - lastRealAudio.GetValueOrDefault(now) >= 4000)
                stableSince = now;
            lastRealAudio = now;
            lastAudio = now;
            if (now - stableSince.Value >= 10000)
                attempted = false;
            requiresRecovery = false;
        }
    }
    public void CaptureFailed()
    {
        lock (gate)
            requiresRecovery = true;
    }
    public void Recovered(long now)
    {
        lock (gate)
        {
            lastAudio = now;
            requiresRecovery = false;
            attempted = true;
            stableSince = null;
            lastRealAudio = null;
        }
    }
    public CaptureHealthAction Check(long now, bool continuousDevice)
    {
        lock (gate)
        {
            // Acts only after 4 s without audio; a non-continuous device must also have reported
            // CaptureFailed.
            if (now - lastAudio < 4000 || !continuousDevice && !requiresRecovery) return CaptureHealthAction.None;
            if (attempted) return CaptureHealthAction.Stop;
            attempted = true;
            stableSince = null;
            lastRealAudio = null;
            // Resetting lastAudio gives the recovery another 4 s before a later Check can return
            // Stop.
            lastAudio = now;
            return CaptureHealthAction.Recover;
        }
    }
}
