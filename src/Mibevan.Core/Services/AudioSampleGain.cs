/*
 * Converts a float sample to saturated 16-bit PCM; non-finite samples give 0, and gain is clamped
 * to 0–4, or 1 if non-finite.
 */
namespace Mibevan.Core.Services;

public static class AudioSampleGain
{
    public static short Apply(float sample, double gain)
    {
        if (!float.IsFinite(sample)) return 0;
        var safeGain = double.IsFinite(gain) ? Math.Clamp(gain, 0.0, 4.0) : 1.0;
        return (short)Math.Clamp(Math.Round(sample * 32768.0 * safeGain, MidpointRounding.AwayFromZero), short.MinValue, short.MaxValue);
    }
}
