/*
 * Steps a waveform through preset zoom spans shorter than the media, and gives the visible window
 * either centered on the position or snapped to the span-wide page that holds it.
 */
namespace Mibevan.Core.Models;

public sealed record SubtitleTimingViewport(long CenterMilliseconds, long SpanMilliseconds);

public static class WaveformZoom
{
    public static bool SupportsTranscriptBars(MibevanSessionType type, MibevanSessionRole role, bool isEditing) =>
        type == MibevanSessionType.Media || role != MibevanSessionRole.Teacher || isEditing;

    public static SubtitleTimingViewport Viewport(long position, long span, long duration, bool pages)
    {
        span = Math.Max(1, span);
        position = Math.Clamp(position, 0, Math.Max(0, duration));
        // For example, position 70000 with span 30000 falls on page 2, so the center is 75000.
        // Capping at duration minus one keeps a position at the very end on the last page.
        return pages
            ? new(Math.Min(position, Math.Max(0, duration - 1)) / span * span + span / 2, span)
            : new(position, span);
    }

    public static bool ShowsSubtitleBars(long? span) => span is > 0 and <= 30000;

    public static long[] Spans(long duration) =>
        new long[] { 300000, 120000, 60000, 30000, 15000, 10000, 5000, 2000, 1000 }
            .Where(value => value < duration).ToArray();

    public static long? Next(long? current, long duration, bool zoomIn)
    {
        var spans = Spans(duration);
        if (zoomIn)
            return spans.Where(value => value < (current ?? long.MaxValue))
                .Select(value => (long?)value).FirstOrDefault() ?? current;
        if (current is not { } span) return null;
        // Zooming out picks the narrowest wider span, or null beyond the widest one.
        return spans.Where(value => value > span)
            .Select(value => (long?)value).LastOrDefault();
    }
}
