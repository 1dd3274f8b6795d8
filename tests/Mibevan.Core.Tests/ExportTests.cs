/*
 * Checks TranscriptExportService across plain text, CSV, SRT and SBV output, subtitle cue building
 * and subtitle-session creation. Each test builds transcript items with Samples and compares the
 * exact output strings or cues. The last test also round-trips the created session through
 * MibevanJson.Options.
 */
using System.Text.Json;
using Mibevan.Core.Models;
using Mibevan.Core.Serialization;
using Mibevan.Core.Services;

namespace Mibevan.Core.Tests;

public class ExportTests
{
    /// <summary>
    /// Shared Japanese subtitle settings; tests vary them with `with` on the named properties they
    /// need.
    /// </summary>
    static readonly SubtitleExportSettings Japanese = new(SubtitleExportLanguage.Japanese, 20, 2, true, null, false, false, true);

    [Fact]
    public void ExportsTextCsvSrtAndSbv()
    {
        var weather = Samples.Item("今日は晴れです。明日は雨です。", 1000, 4000);
        var yes = Samples.Item("はい。", 4500, 5000);
        // The items are given out of order. Plain text still lists them by start time. The SRT and
        // SBV output leave out "はい。" and split the two-sentence item at 2600 ms.
        var items = new[] { yes, weather };

        Assert.Equal("[00:00:01] 話者A: 今日は晴れです。明日は雨です。\n[00:00:04] 話者A: はい。\n",
            TranscriptExportService.Export(items, MibevanSessionType.Media, TranscriptExportFormat.PlainText));
        Assert.Equal(
            "1\n00:00:01,000 --> 00:00:02,600\n今日は晴れです\n\n2\n00:00:02,600 --> 00:00:04,000\n明日は雨です\n",
            TranscriptExportService.Export(items, MibevanSessionType.Media, TranscriptExportFormat.Srt));
        Assert.Equal(
            "0:00:01.000,0:00:02.600\n今日は晴れです\n\n0:00:02.600,0:00:04.000\n明日は雨です\n",
            TranscriptExportService.Export(items, MibevanSessionType.Media, TranscriptExportFormat.Sbv, Japanese));
        // The extensions are listed in enum order, so adding a format means adding its extension
        // at the same position.
        Assert.Equal([".txt", ".csv", ".srt", ".sbv"],
            Enum.GetValues<TranscriptExportFormat>().Select(TranscriptExportService.Extension));
    }

    [Fact]
    public void CsvAddsTheLatestRealtimeTranslationColumn()
    {
        var first = Samples.Item("こんにちは", 0, 1000);
        var second = Samples.Item("\"ようこそ\"", 1000, 2000);
        RealtimeTranscriptTranslation Translation(TranscriptItem item, string text, int minute, bool passThrough = false) => new()
        {
            Id = Guid.NewGuid(), SourceTranscriptID = item.Id, Text = text, IsPassThrough = passThrough,
            CreatedAt = Samples.Started.AddMinutes(minute)
        };

        // The first item has two translations; the later CreatedAt ("Hello", minute 2) wins over
        // "Hi". The pass-through translation of the second item exports as an empty cell.
        var csv = TranscriptExportService.Export([first, second], MibevanSessionType.Media, TranscriptExportFormat.Csv,
            realtimeTranslations: [Translation(first, "Hi", 1), Translation(first, "Hello", 2), Translation(second, "そのまま", 3, true)]);

        // Every data field is quoted, embedded quotes are doubled, and lines end with CRLF. The
        // translation column appears only when realtime translations are passed.
        Assert.Equal("開始,終了,話者,内容,翻訳結果\r\n"
            + "\"00:00:00\",\"00:00:01\",\"話者A\",\"こんにちは\",\"Hello\"\r\n"
            + "\"00:00:01\",\"00:00:02\",\"話者A\",\"\"\"ようこそ\"\"\",\"\"\r\n", csv);
        Assert.StartsWith("開始,終了,話者,内容\r\n",
            TranscriptExportService.Export([first], MibevanSessionType.Media, TranscriptExportFormat.Csv));
    }

    [Fact]
    public void SubtitleCuesFollowTheLanguageAndBlockSettings()
    {
        var english = Samples.Item("Good morning everyone.\nLet us begin.", 0, 4000);

        // With the Other language the line break becomes a space and the item stays one cue. With
        // split blocks the cues together still cover 0–4000 and keep all the words.
        var other = TranscriptExportService.SubtitleCues([english], Japanese with { Language = SubtitleExportLanguage.Other });
        var blocks = TranscriptExportService.SubtitleCues([english], Japanese with { SplitsTranslationBlocks = true, TargetLanguageCode = "en" });
        // The padded text is trimmed, and the zero-length span 0–0 comes out as 0–1.
        var preserved = TranscriptExportService.SubtitleCues([Samples.Item(" はい。 ", 0, 0)], Japanese with { PreservesCueBoundaries = true });

        Assert.Equal([new SubtitleCue(0, 4000, "Good morning everyone. Let us begin.")], other);
        Assert.Equal(0, blocks[0].StartMilliseconds);
        Assert.Equal(4000, blocks[^1].EndMilliseconds);
        Assert.Equal("Good morning everyone. Let us begin.", string.Join(" ", blocks.Select(cue => cue.Text.Replace('\n', ' '))));
        Assert.Equal([new SubtitleCue(0, 1, "はい。")], preserved);
    }

    [Fact]
    public void JapaneseCuesWrapLinesAndUseTokenTiming()
    {
        var item = Samples.Item("これはとても長い字幕のテストなので二行に分けて表示します", 0, 5000,
            ("これは", 300, 600), ("とても", 600, 1200), ("長い", 1200, 1600), ("字幕の", 1600, 2200),
            ("テストなので", 2200, 3400), ("二行に", 3400, 4000), ("分けて", 4000, 4500), ("表示します", 4500, 4800));

        // With 16 characters per line, the break falls after "字幕の" because adding "テストなので" would
        // take the first line to 17 characters. The cue uses the first token's start (300) and the
        // last token's end (4800) instead of the item's 0–5000.
        var cue = Assert.Single(TranscriptExportService.SubtitleCues([item], Japanese with { CharactersPerLine = 16 }));

        Assert.Equal(new SubtitleCue(300, 4800, "これはとても長い字幕の\nテストなので二行に分けて表示します"), cue);
    }

    [Fact]
    public void SubtitleSessionDropsBackchannelsReplacesPunctuationAndRoundTrips()
    {
        var source = Samples.Session(
            Samples.Item("はい。", 0, 500),
            Samples.Item("今日は晴れです、明日は雨です。", 1000, 2500,
                ("今日", 1000, 1200), ("は", 1200, 1300), ("晴れ", 1300, 1600), ("です", 1600, 1800), ("、", 1800, 1800),
                ("明日", 1900, 2100), ("は", 2100, 2200), ("雨", 2200, 2300), ("です", 2300, 2500), ("。", 2500, 2500)));

        // "はい。" is dropped and the comma becomes a space. Both source rows are still recorded in
        // SubtitleSources.
        var child = TranscriptExportService.CreateSubtitleSession(source, Japanese);

        Assert.Equal(MibevanSessionRole.Subtitle, child.SessionRole);
        Assert.Equal("会議（字幕用）", child.Title);
        Assert.Equal(new SubtitleSessionMetadata(source.Id, source.Id), child.SubtitleMetadata);
        Assert.Equal(source.Id, child.ParentSessionID);
        Assert.Equal(2, child.SubtitleSources!.Count);
        var row = Assert.Single(child.Transcripts);
        Assert.Equal("今日は晴れです 明日は雨です", row.Text);
        Assert.Equal((1000, 2500), (row.StartMilliseconds, row.EndMilliseconds));
        Assert.Equal(row.Text, row.SubtitleTiming!.Text);
        // Character 8 is "明", whose token starts at 1900. With the row starting at 1000, its
        // stored offset is 900, so offsets are relative to the row start.
        Assert.Equal(900, row.SubtitleTiming.Offsets.Characters[8].StartMilliseconds);

        var json = JsonSerializer.Serialize(child, MibevanJson.Options);
        var restored = JsonSerializer.Deserialize<MibevanSession>(json, MibevanJson.Options)!;
        // Serializing the restored session must give identical JSON, so no field is lost or
        // reshaped on reading.
        Assert.Equal(json, JsonSerializer.Serialize(restored, MibevanJson.Options));
        Assert.Equal(row.SubtitleTiming.Offsets.Characters, restored.Transcripts[0].SubtitleTiming!.Offsets.Characters);
    }
}
