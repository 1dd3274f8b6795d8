/*
 * Tests how a source session becomes a translation session. TranslationSessionService orders the
 * source items into formal request segments, checks the blocks returned for them, and builds or
 * rebuilds the translation session. Idempotency keys and source fingerprints decide when a request
 * can be skipped or a block reused. Other tests cover realtime scheduling and display rules,
 * keeping one translation per transcript, merging Chinese language aliases and reading translated
 * text from JSON. Source() and Block() produce source items and response blocks that agree, and
 * each test changes one of them to trigger one outcome.
 */
using System.Text.Json;
using Mibevan.Core.Models;
using Mibevan.Core.Serialization;
using Mibevan.Core.Services;

namespace Mibevan.Core.Tests;

public class TranslationTests
{
    static readonly TranslationLanguage English = new("en", "英語");

    /// <summary>
    /// Items are passed out of time order and include a whitespace-only one, so both ordering and
    /// skipping of blank text are exercised; the label has padding and the color is lowercase with
    /// a hash.
    /// </summary>
    static (MibevanSession Source, TranscriptItem First, TranscriptItem Second) Source()
    {
        var second = Samples.Item("ありがとう", 1000, 2000);
        var first = Samples.Item("こんにちは", 0, 1000);
        first.ColorHex = "#8b5cf6";
        first.Label = " 話者A ";
        return (Samples.Session(second, Samples.Item("  ", 500, 600), first), first, second);
    }

    /// <summary>
    /// Builds a block that agrees with one source item: trimmed label, color as uppercase hex
    /// without the hash, and a fingerprint of the effective text.
    /// </summary>
    static FormalTranslationBlock Block(TranscriptItem item, string text) => new()
    {
        TranslatedText = text,
        StartMilliseconds = item.StartMilliseconds,
        EndMilliseconds = item.EndMilliseconds,
        SourceTranscriptIDs = [item.Id],
        SourceText = item.EffectiveText,
        SourceTextFingerprint = TranslationSourceFingerprint.Create(item.EffectiveText),
        SourceLanguageCode = "ja",
        InputID = item.InputID,
        RecordingID = item.RecordingID,
        RecognitionRunID = item.RecognitionRunID,
        Label = item.Label.Trim(),
        ColorHex = "8B5CF6",
        Provider = "engine",
        ReuseToken = "reuse-" + text
    };

    [Fact]
    public void FormalRequestIsBuiltFromTheOrderedSource()
    {
        var (source, first, second) = Source();

        var segments = TranslationSessionService.CreateFormalSegments(source);

        // Segments follow start time, and the blank item produces none.
        Assert.Equal([first.Id, second.Id], segments.Select(segment => segment.TranscriptID));
        Assert.Equal(new FormalTranslationSegmentRequest(first.Id, "ja", "こんにちは", TranslationSourceFingerprint.Create("こんにちは"),
            Samples.Started, 0, 1000, Samples.Input, Samples.Recording, Samples.Run, "話者A", "8B5CF6"), segments[0]);

        // The same session, language and segments give an equal key, and another target language
        // gives a different one.
        var key = TranslationIdempotencyKey.CreateFormal(source.Id, "en", segments, []);
        Assert.Equal(key, TranslationIdempotencyKey.CreateFormal(source.Id, "en", TranslationSessionService.CreateFormalSegments(source), []));
        Assert.NotEqual(key, TranslationIdempotencyKey.CreateFormal(source.Id, "ko", segments, []));
        // The key reports version 5, and its string form carries that digit at index 14.
        Assert.Equal((5, '5'), (key.Version, key.ToString()[14]));

        first.ColorHex = "red";
        // A color that is not hex makes segment building fail.
        Assert.Throws<InvalidDataException>(() => TranslationSessionService.CreateFormalSegments(source));
    }

    [Fact]
    public void TranslationSessionIsBuiltAndReusesEditedBlocks()
    {
        var (source, first, second) = Source();
        var now = Samples.Started.AddHours(1);
        var response = new FormalTranslationResponse { Provider = "engine", Blocks = [Block(first, "Hello"), Block(second, "Thanks")] };

        var translation = TranslationSessionService.BuildTranslationSession(source, null, English, response, now)!;

        Assert.Equal(MibevanSessionRole.Translation, translation.SessionRole);
        // The expected title adds the language name 英語 in full-width parentheses.
        Assert.Equal("会議（英語）", translation.Title);
        Assert.Equal(["Hello", "Thanks"], translation.Transcripts.Select(item => item.Text));
        Assert.Equal(TranslationSourceRevisionFingerprint.Create(source.Transcripts), translation.TranslationMetadata!.SourceRevisionFingerprint);
        // A stored source revision fingerprint that still matches the source lets the formal
        // request be skipped; any other value does not.
        Assert.True(TranslationSessionService.CanSkipFormalRequest(translation, TranslationSourceRevisionFingerprint.Create(source.Transcripts)));
        Assert.False(TranslationSessionService.CanSkipFormalRequest(translation, "other"));

        var reusable = TranslationSessionService.CreateReusableBlocks(translation, "en");
        var ids = reusable[0].SourceTranscriptIDs;
        Assert.Equal([first.Id], ids);
        // A reusable block carries the source ids, fingerprint, both language codes, translated
        // text, provider and reuse token taken from the built session.
        Assert.Equal(new FormalTranslationReusableBlock(ids, TranslationSourceFingerprint.Create("こんにちは"), "ja", "en",
            "Hello", "engine", false, "reuse-Hello"), reusable[0]);

        translation.Transcripts[0].Edit = new TranscriptEdit { Text = "Hi" };
        // Rebuilding over an existing translation keeps its session id, transcript ids, user edits
        // and creation time.
        var rebuilt = TranslationSessionService.BuildTranslationSession(source, translation, English, response, now.AddHours(1))!;
        Assert.Equal(translation.Id, rebuilt.Id);
        Assert.Equal(translation.Transcripts[0].Id, rebuilt.Transcripts[0].Id);
        Assert.Equal("Hi", rebuilt.Transcripts[0].EffectiveText);
        Assert.Equal(now, rebuilt.CreatedAt);

        second.Text = "どうもありがとう";
        // Only the first translated item was edited, so a changed block for the second item does
        // not count as replacing an edit.
        Assert.False(TranslationSessionService.WouldReplaceEditedBlocks(translation, [Block(first, "Hello"), Block(second, "Thank you")]));
        first.Text = "やあ";
        // Changing the block of the edited first item would overwrite that edit.
        Assert.True(TranslationSessionService.WouldReplaceEditedBlocks(translation, [Block(first, "Hey"), Block(second, "Thank you")]));
    }

    [Fact]
    public void PassThroughResponsesAndTranslatedSourcesMakeNoSession()
    {
        var (source, first, second) = Source();
        var passThrough = new FormalTranslationResponse { Blocks = [Block(first, "こんにちは") , Block(second, "ありがとう")] };
        passThrough.Blocks.ForEach(block => block.IsPassThrough = true);

        // With every block pass-through nothing was translated, so no session is built.
        Assert.Null(TranslationSessionService.BuildTranslationSession(source, null, English, passThrough, Samples.Started));
        source.SessionRole = MibevanSessionRole.Translation;
        // A session whose role is already Translation cannot serve as a source.
        Assert.Throws<InvalidOperationException>(() =>
            TranslationSessionService.BuildTranslationSession(source, null, English, passThrough, Samples.Started));
    }

    [Fact]
    public void ValidateBlocksRejectsBlocksThatDoNotMatchTheSource()
    {
        var (source, first, second) = Source();
        var ordered = TranslationSessionService.OrderedSource(source.Transcripts);
        // Builds one block per given item, applies a single change to the first block, and returns
        // the validation error message.
        string Error(Action<FormalTranslationBlock> change, params TranscriptItem[] items)
        {
            var blocks = items.Select(item => Block(item, "x")).ToList();
            change(blocks[0]);
            return Assert.Throws<InvalidDataException>(() => TranslationSessionService.ValidateBlocks(ordered, blocks)).Message;
        }

        // Messages are matched by fragment; each check below names a different fault in its
        // message.
        Assert.Contains("発話またはブロック", Assert.Throws<InvalidDataException>(() => TranslationSessionService.ValidateBlocks(ordered, [])).Message);
        Assert.Contains("順序・範囲", Error(_ => { }, second, first));
        // One block for two source items leaves the second uncovered, which counts as an order or
        // range fault.
        Assert.Contains("順序・範囲", Error(_ => { }, first));
        Assert.Contains("fingerprint", Error(block => block.SourceTextFingerprint = "bad", first, second));
        Assert.Contains("時刻", Error(block => block.EndMilliseconds = 1500, first, second));
        Assert.Contains("元発話metadata", Error(block => block.ColorHex = "000000", first, second));

        // Giving the second item another input id makes the block merged below span a hard
        // boundary.
        second.InputID = Guid.NewGuid();
        Assert.Contains("hard boundary", Error(block =>
        {
            block.SourceTranscriptIDs = [first.Id, second.Id];
            block.SourceText = "こんにちは\nありがとう";
            block.SourceTextFingerprint = TranslationSourceFingerprint.Create(block.SourceText);
            block.EndMilliseconds = 2000;
        }, first));
    }

    [Fact]
    public void SourceSnapshotAndRevisionFingerprintFollowTheEffectiveText()
    {
        var (source, first, _) = Source();
        source.Recordings = [new AudioRecording { Id = Guid.NewGuid(), RelativePath = "a.m4a", Segments = [new AudioRecordingSegment()] }];
        first.Edit = new TranscriptEdit { Text = "こんばんは" };
        var fingerprint = TranslationSourceRevisionFingerprint.Create(source.Transcripts);

        // The snapshot writes the effective text into Text, clears Edit, and keeps recordings with
        // an empty path and no segments.
        var snapshot = TranslationSessionService.CreateSourceSnapshot(source);

        Assert.Equal("こんばんは", snapshot.Transcripts.Single(item => item.Id == first.Id).Text);
        Assert.All(snapshot.Transcripts, item => Assert.Null(item.Edit));
        Assert.Equal(("", 0), (snapshot.Recordings[0].RelativePath, snapshot.Recordings[0].Segments.Count));
        // Because the snapshot text already holds the edit, its fingerprint equals the source's.
        Assert.Equal(fingerprint, TranslationSourceRevisionFingerprint.Create(snapshot.Transcripts));

        first.RecognitionStartedAt = first.RecognitionStartedAt.AddMilliseconds(400);
        // The revision fingerprint ignores the recognition start time but follows edited text.
        Assert.Equal(fingerprint, TranslationSourceRevisionFingerprint.Create(source.Transcripts));
        first.Edit.Text = "おはよう";
        Assert.NotEqual(fingerprint, TranslationSourceRevisionFingerprint.Create(source.Transcripts));
    }

    [Fact]
    public void RealtimeTranslationRules()
    {
        var item = Samples.Item("こんにちは", 0, 1000);
        var existing = new RealtimeTranscriptTranslation { SourceTranscriptID = item.Id };

        // Translation is scheduled only when none exists yet for the item, the target differs from
        // the source language (case aside, with zh_CN counted as Chinese) and the text is not
        // blank.
        Assert.True(RealtimeTranslationSchedulingPolicy.ShouldTranslate(item, "en", []));
        Assert.False(RealtimeTranslationSchedulingPolicy.ShouldTranslate(item, "en", [existing]));
        Assert.False(RealtimeTranslationSchedulingPolicy.ShouldTranslate(item, "JA", []));
        Assert.False(RealtimeTranslationSchedulingPolicy.ShouldTranslate(Samples.Item(" ", 0, 1), "en", []));
        item.RecognitionLanguage = RecognitionLanguage.Chinese;
        Assert.False(RealtimeTranslationSchedulingPolicy.ShouldTranslate(item, "zh_CN", []));

        // Source styling holds for Japanese to English when the third argument is true and the
        // fourth false; a Chinese target for a Chinese source, or either flag flipped, turns it
        // off.
        Assert.True(RealtimeTranslationDisplayPolicy.UsesSourceStyle(RecognitionLanguage.Japanese, "en", true, false));
        Assert.False(RealtimeTranslationDisplayPolicy.UsesSourceStyle(RecognitionLanguage.Japanese, "en", true, true));
        Assert.False(RealtimeTranslationDisplayPolicy.UsesSourceStyle(RecognitionLanguage.Chinese, "zh-Hans", true, false));
        Assert.False(RealtimeTranslationDisplayPolicy.UsesSourceStyle(RecognitionLanguage.Japanese, "en", false, false));
    }

    [Fact]
    public void OnePerTranscriptKeepsTheEarliestTranslation()
    {
        var source = Guid.NewGuid();
        RealtimeTranscriptTranslation Make(int minute, bool passThrough = false) => new()
        {
            Id = Guid.NewGuid(), SourceTranscriptID = source, IsPassThrough = passThrough, CreatedAt = Samples.Started.AddMinutes(minute)
        };
        var early = Make(1);

        // The pass-through entry at minute 0 loses to the one at minute 1, so being earliest is
        // not enough for a pass-through translation.
        Assert.Equal([early], RealtimeTranscriptTranslation.OnePerTranscript([Make(2), Make(0, true), early]));
    }

    [Fact]
    public void CatalogMergesChineseAliases()
    {
        var catalog = TranslationLanguageAlias.CanonicalizeCatalog([
            new("zh-Hans", "中国語（簡体）"), new("en", "英語"), new("zh-CN", "中国語"), new("zh-TW", "中国語（繁体）"),
            new("zh-hant", "繁体字"), new(" ", "空"), new("ko", " ")]);

        // zh-Hans folds into zh-CN at zh-Hans's position and zh-hant into zh-TW, each keeping the
        // name given under the canonical code, and entries with a blank code or blank name are
        // dropped.
        Assert.Equal([new("zh-CN", "中国語"), new("en", "英語"), new("zh-TW", "中国語（繁体）")], catalog);
    }

    [Fact]
    public void EditedSourceRequiresRetranslation()
    {
        var item = Samples.Item("こんにちは", 0, 1000);
        var translation = new TranscriptTranslation { TranscriptID = item.Id, SourceTextFingerprint = TranslationSourceFingerprint.Create("こんにちは") };

        // The stored fingerprint is checked against the effective text, so an edit alone makes
        // retranslation necessary.
        Assert.False(translation.RequiresRetranslation(item));
        item.Edit = new TranscriptEdit { Text = "こんばんは" };
        Assert.True(translation.RequiresRetranslation(item));
    }

    [Fact]
    public void ResponsesPreferTranslatedTextOverTheLegacyField()
    {
        T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, MibevanJson.Options)!;

        // translatedText wins over the legacy text field when both are present, text is used when
        // it is the only one, and a missing value reads as empty.
        Assert.Equal("new", Read<RealtimeTranslationResponse>("""{"translatedText":"new","text":"old"}""").Text);
        Assert.Equal("old", Read<RealtimeTranslationResponse>("""{"text":"old"}""").Text);
        Assert.Equal("old", Read<FormalTranslationResponse>("""{"blocks":[{"text":"old"}]}""").Blocks[0].Text);
        Assert.Equal("", Read<FormalTranslationBlock>("{}").Text);
    }
}
