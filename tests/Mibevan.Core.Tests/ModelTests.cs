/*
 * Covers pure model rules: waveform zoom steps and viewports, fitting subtitle bar text,
 * per-session banners, JSON language codes, and clamping of playback gain, trim and input gain.
 * Each test feeds boundary values and checks the normalised result.
 */
using System.Text.Json;
using Mibevan.Core.Models;
using Mibevan.Core.Serialization;

namespace Mibevan.Core.Tests;

public class ModelTests
{
    [Fact]
    public void WaveformZoomStepsThroughSpansShorterThanTheMedia()
    {
        // Only spans shorter than the 65000 ms media are offered, from largest to smallest.
        // Zooming in from no zoom picks the largest, zooming in at 1000 stays put, and zooming out
        // from 60000 returns null, meaning the whole media.
        Assert.Equal([60000L, 30000, 15000, 10000, 5000, 2000, 1000], WaveformZoom.Spans(65000));
        Assert.Equal(60000, WaveformZoom.Next(null, 65000, zoomIn: true));
        Assert.Equal(15000, WaveformZoom.Next(30000, 65000, zoomIn: true));
        Assert.Equal(1000, WaveformZoom.Next(1000, 65000, zoomIn: true));
        Assert.Equal(60000, WaveformZoom.Next(30000, 65000, zoomIn: false));
        Assert.Null(WaveformZoom.Next(60000, 65000, zoomIn: false));
        Assert.True(WaveformZoom.ShowsSubtitleBars(30000));
        Assert.False(WaveformZoom.ShowsSubtitleBars(60000));
    }

    [Fact]
    public void ViewportPagesOrFollowsThePosition()
    {
        // Paging snaps 12345 to 15000 for a 10000 span. A position past the 65000 media end is
        // held at 65000.
        Assert.Equal(new SubtitleTimingViewport(15000, 10000), WaveformZoom.Viewport(12345, 10000, 65000, pages: true));
        Assert.Equal(new SubtitleTimingViewport(65000, 10000), WaveformZoom.Viewport(90000, 10000, 65000, pages: false));
        Assert.Equal(new SubtitleTimingViewport(65000, 10000), WaveformZoom.Viewport(70000, 10000, 70000, pages: true));
    }

    [Fact]
    public void TranscriptBarsAreHiddenOnlyForLiveTeacherViews()
    {
        // Only Live with the Teacher role and a false flag hides the bars; changing any one of the
        // three shows them.
        Assert.False(WaveformZoom.SupportsTranscriptBars(MibevanSessionType.Live, MibevanSessionRole.Teacher, false));
        Assert.True(WaveformZoom.SupportsTranscriptBars(MibevanSessionType.Live, MibevanSessionRole.Teacher, true));
        Assert.True(WaveformZoom.SupportsTranscriptBars(MibevanSessionType.Media, MibevanSessionRole.Teacher, false));
        Assert.True(WaveformZoom.SupportsTranscriptBars(MibevanSessionType.Live, MibevanSessionRole.Source, false));
    }

    [Fact]
    public void BarTextFitsWithAnEllipsis()
    {
        // The width delegate counts UTF-16 units here. The ellipsis counts toward the width, so
        // width 7 keeps 4 characters. Each emoji with its modifier is 4 units, so none fits beside
        // "..." in 4, and widths below 3 give "".
        Assert.Equal("a b", SubtitleBarText.Fit(" a \n b ", 10, text => text.Length));
        Assert.Equal("abcd...", SubtitleBarText.Fit("abcdefghij", 7, text => text.Length));
        Assert.Equal("...", SubtitleBarText.Fit("👍🏽👍🏽", 4, text => text.Length));
        Assert.Equal("", SubtitleBarText.Fit("abcdefghij", 2, text => text.Length));
        Assert.Equal("", SubtitleBarText.Fit("abc", 0, text => text.Length));
    }

    [Fact]
    public void BannersAreKeptPerSession()
    {
        var store = new SessionBannerStore();
        var session = Guid.NewGuid();

        // A null session is stored under Guid.Empty. The whitespace-only message is ignored, so
        // the earlier error stays.
        store.Show(session, "失敗しました", SessionBannerKind.Error);
        store.Show(null, "更新があります", SessionBannerKind.Information);
        store.Show(session, " ", SessionBannerKind.Information);

        Assert.Equal(new SessionBanner("失敗しました", SessionBannerKind.Error), store.Get(session));
        Assert.Equal("更新があります", store.Get(Guid.Empty)!.Message);
        store.Dismiss(session);
        Assert.Null(store.Get(session));
        store.Clear();
        Assert.Null(store.Get(null));
    }

    [Fact]
    public void JsonWritesLanguageCodesAndRejectsUnknownOnes()
    {
        var item = Samples.Item("Hello", 0, 100);
        item.RecognitionLanguage = RecognitionLanguage.English;

        var json = JsonSerializer.Serialize(item, MibevanJson.Options);

        // Languages are written as short codes and effectiveText is not serialized. An unknown
        // code such as "fr" fails deserialization instead of being mapped to a default.
        Assert.Contains("\"recognitionLanguage\": \"en\"", json);
        Assert.DoesNotContain("effectiveText", json);
        Assert.Equal(RecognitionLanguage.English, JsonSerializer.Deserialize<TranscriptItem>(json, MibevanJson.Options)!.RecognitionLanguage);
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<TranscriptItem>(json.Replace("\"en\"", "\"fr\""), MibevanJson.Options));
    }

    [Fact]
    public void SessionClampsPlaybackGainAndTrim()
    {
        // NaN gain reads as 1.0 and 9 is capped at 4.0. A trim start of 20000 past the 10000
        // duration becomes 9999, just below the clamped end of 10000. A trim end of 0 gives the
        // span 0–1.
        var session = new MibevanSession { DurationMilliseconds = 10_000, PlaybackGain = double.NaN };
        Assert.Equal((1.0, 0L, 10_000L), (session.EffectivePlaybackGain, session.MediaPlaybackStart, session.MediaPlaybackEnd));

        session.PlaybackGain = 9;
        session.MediaTrimStartMilliseconds = 20_000;
        session.MediaTrimEndMilliseconds = 30_000;
        Assert.Equal((4.0, 9_999L, 10_000L), (session.EffectivePlaybackGain, session.MediaPlaybackStart, session.MediaPlaybackEnd));

        session.MediaTrimEndMilliseconds = 0;
        Assert.Equal((0L, 1L), (session.MediaPlaybackStart, session.MediaPlaybackEnd));
    }

    [Fact]
    public void InputGainIsNormalised()
    {
        // 30 dB is capped at 18, and infinity and negative values become 0.
        var input = new InputConfiguration { RecognitionGainDecibels = 30 };
        Assert.Equal(18, input.RecognitionGainDecibels);
        input.RecognitionGainDecibels = double.PositiveInfinity;
        Assert.Equal(0, input.RecognitionGainDecibels);
        input.RecognitionGainDecibels = -3;
        Assert.Equal(0, input.RecognitionGainDecibels);
    }
}
