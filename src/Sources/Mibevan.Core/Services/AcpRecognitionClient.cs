/*
 * Streams 16 kHz mono 16-bit PCM audio over a WebSocket to a speech-recognition service and raises
 * events for interim text, final results and failures. StartAsync connects, starts
 * ReceiveLoopAsync and sends a start command. Audio sent before the service acknowledges that
 * command is queued, then flushed when the 's' reply arrives. Configuration changes and long
 * silent stretches end the session with "e" and restart it when the matching 'e' reply arrives,
 * and a rejected-audio reply swaps in a new socket. Socket writes are serialized by sendGate,
 * shared flags are guarded by stateGate, and epoch offsets keep timestamps on one continuous
 * timeline across restarts.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Mibevan.Core.Models;

namespace Mibevan.Core.Services;

/// <summary>
/// One final recognition, or an empty-text confidence rejection, with start and end times in
/// milliseconds on the caller's continuous audio timeline rather than the current service
/// session's.
/// </summary>
public sealed record AcpRecognition(
    string Text,
    long StartMilliseconds,
    long EndMilliseconds,
    double? Confidence,
    AcpRecognitionMetadata Acp,
    RecognitionLanguage? Language = null);

/// <summary>
/// Owns one recognition run from StartAsync to FinishAsync or failure. Once closing or failure is
/// set, the run does not restart, so a new run needs a new instance.
/// </summary>
public sealed class AcpRecognitionClient : IAsyncDisposable
{
    /// <summary>
    /// Read on every connect, including recovery connects, so the environment variable overrides
    /// the built-in endpoint for each socket.
    /// </summary>
    private static Uri Endpoint => new(Environment.GetEnvironmentVariable("MIBEVAN_ACP_ENDPOINT") ?? "wss://acp-api.amivoice.com/v1/nolog/");
    /// <summary>
    /// Not readonly because RecoverSilenceConnectionAsync replaces it. ReceiveLoopAsync reads the
    /// field on each pass, so it picks up the replacement.
    /// </summary>
    private WebSocket socket;
    /// <summary>
    /// Creates the socket used after a rejected-audio reply. Only ClientWebSocket instances are
    /// connected before use.
    /// </summary>
    private readonly Func<WebSocket> recoverySocketFactory;
    /// <summary>
    /// When null, a rejected-audio reply from the service falls through to the generic 'p' failure
    /// case instead of reconnecting.
    /// </summary>
    private Func<CancellationToken, Task<string>>? recoveryKeyProvider;
    /// <summary>
    /// A second recovery within 30 seconds of this moment ends the run rather than reconnecting
    /// again.
    /// </summary>
    private DateTimeOffset? lastRecoveryAt;
    /// <summary>
    /// Serializes every socket write and every state transition that writes. Methods ending in
    /// Locked assume the caller holds it. It is always taken before stateGate, and stateGate is
    /// never held across an await.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);
    private readonly object stateGate = new();
    /// <summary>
    /// Audio received while no session is ready, replayed in order after the next start
    /// acknowledgement.
    /// </summary>
    private readonly Queue<PendingAudio> pendingAudio = new();
    /// <summary>
    /// Callers of UpdateConfigurationAsync, each waiting until appliedRevision reaches its
    /// revision. They are completed, failed or cancelled by the 's' handler, Fail, FinishAsync,
    /// CloseAsync or a failed reload.
    /// </summary>
    private readonly List<(long Revision, TaskCompletionSource Task)> vocabularyWaiters = [];
    /// <summary>
    /// Cancelled by Fail and CloseAsync. This stops the receive loop, pending reloads and in-flight
    /// sends.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Bounds each start/end handshake, each socket write, and the recovery key and connect steps.
    /// </summary>
    private readonly TimeSpan transitionTimeout;
    /// <summary>
    /// Completes on the first start acknowledgement, or faults from Fail. StartAsync awaits it.
    /// </summary>
    private readonly TaskCompletionSource started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completes when the end acknowledgement is not followed by a restart. FinishAsync waits on
    /// it.
    /// </summary>
    private readonly TaskCompletionSource finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task? receiveTask, reloadTask;
    /// <summary>
    /// Cancelled when the awaited acknowledgement arrives, so WatchTransitionAsync does not report
    /// a timeout.
    /// </summary>
    private CancellationTokenSource? transitionCancellation;
    private string appKey = "", desiredProfileWords = "";
    /// <summary>
    /// ready means audio goes straight to the socket. awaitingStart means an 's' reply is expected.
    /// hasPendingUtterance blocks reloads between speech start and its final result.
    /// </summary>
    private bool ready, hasPendingUtterance, finishing, closing, awaitingStart;
    /// <summary>
    /// Which reason the pending "e" command was sent for. The 'e' handler ignores an end reply when
    /// neither flag is set. reloadBlocked stops reload attempts after one fails.
    /// </summary>
    private bool endingForReload, endingForFinish, reloadBlocked;
    private Exception? failure;
    /// <summary>
    /// desired is the configuration requested, starting is the one in the last start command, and
    /// applied is the one the service acknowledged.
    /// </summary>
    private long desiredRevision, startingRevision, appliedRevision;
    private RecognitionLanguage desiredLanguage = RecognitionLanguage.Japanese;
    private RecognitionLanguage startingLanguage = RecognitionLanguage.Japanese;
    private RecognitionLanguage appliedLanguage = RecognitionLanguage.Japanese;
    /// <summary>
    /// Total bytes accepted by SendAudioAsync, including queued audio. At 32 bytes per millisecond
    /// this is also the caller's audio clock.
    /// </summary>
    private long receivedAudioByteCount;
    /// <summary>
    /// Byte position of the last speech event or session start. Renewal is measured from here.
    /// </summary>
    private long lastSpeechOrRenewalByteOffset;
    private long pendingAudioByteCount;
    /// <summary>
    /// Milliseconds of caller audio before the current service session began. It is added to every
    /// service timestamp.
    /// </summary>
    private long epochTimelineOffsetMilliseconds;
    /// <summary>
    /// Byte position at which the next session's timeline starts, captured when the ending command
    /// is sent.
    /// </summary>
    private long nextEpochByteOffset;
    /// <summary>
    /// Last speech start and end times from 'S' and 'E' events. They are used when a result carries
    /// no times of its own.
    /// </summary>
    private long lastStartMilliseconds;
    private long lastEndMilliseconds;

    /// <summary>
    /// Uses a fresh ClientWebSocket, which StartAsync connects to Endpoint.
    /// </summary>
    public AcpRecognitionClient() : this(new ClientWebSocket()) { }

    /// <summary>
    /// A socket that is not a ClientWebSocket is assumed to be usable already and is never
    /// connected here. The timeout defaults to 15 seconds.
    /// </summary>
    internal AcpRecognitionClient(
        WebSocket socket,
        TimeSpan? transitionTimeout = null,
        Func<WebSocket>? recoverySocketFactory = null)
    {
        this.socket = socket;
        this.recoverySocketFactory = recoverySocketFactory ?? (() => new ClientWebSocket());
        this.transitionTimeout = transitionTimeout ?? TimeSpan.FromSeconds(15);
    }

    /// <summary>
    /// Events are raised on the receive loop or the calling thread, outside stateGate.
    /// </summary>
    public event Action<AcpRecognition>? ResultReceived;
    /// <summary>
    /// An empty string means the interim text should be cleared, after a final result or a
    /// recovery.
    /// </summary>
    public event Action<string>? InterimUpdated;
    public event Action<string>? ErrorOccurred;
    /// <summary>
    /// Raised once per run, after ErrorOccurred, with the same message.
    /// </summary>
    public event Action<string>? ConnectionFailed;

    /// <summary>
    /// True once Fail has recorded an error. Closing alone does not set it.
    /// </summary>
    public bool HasFailed
    {
        get
        {
            lock (stateGate)
            {
                return failure is not null;
            }
        }
    }

    /// <summary>Ends the recognition run as failed with the given message.</summary>
    public void Abort(string message) =>
        Fail(new InvalidOperationException(message));

    /// <summary>
    /// Connects, starts receiving, sends the start command, then waits up to transitionTimeout for
    /// the 's' acknowledgement. A send error fails the whole run. A timeout surfaces from the final
    /// wait, and WatchTransitionAsync also fails the run after the same delay.
    /// </summary>
    public async Task StartAsync(
        string appKey,
        RecognitionLanguage language = RecognitionLanguage.Japanese,
        string profileWords = "",
        CancellationToken cancellationToken = default,
        Func<CancellationToken, Task<string>>? recoveryKeyProvider = null)
    {
        // Stored outside the lock. It is read only by the receive loop, which starts after this
        // line.
        this.recoveryKeyProvider = recoveryKeyProvider;
        lock (stateGate)
        {
            if (closing)
            {
                throw new OperationCanceledException("Recognition run has ended.");
            }

            this.appKey = appKey;
            // If a configuration update was already requested before starting, its values win over
            // the arguments.
            if (desiredRevision == 0)
            {
                desiredLanguage = language;
                desiredProfileWords = profileWords;
            }
        }

        if (socket is ClientWebSocket clientSocket)
        {
            await clientSocket.ConnectAsync(Endpoint, cancellationToken);
        }

        // Started before the start command so the 's' reply cannot arrive unread.
        receiveTask = ReceiveLoopAsync(lifetime.Token);
        await sendGate.WaitAsync(cancellationToken);
        try
        {
            await SendStartCommandLockedAsync(cancellationToken);
        }
        catch (Exception error)
        {
            Fail(error);
            throw;
        }
        finally
        {
            sendGate.Release();
        }

        // started is completed by the 's' handler or faulted by Fail.
        await started.Task.WaitAsync(transitionTimeout, cancellationToken);
    }

    /// <summary>
    /// Replaces the immutable recognition-resource profile. Queued audio remains blocked until AmiVoice
    /// acknowledges the replacement session; callers may safely wait for this task and then call SendAudioAsync.
    /// </summary>
    public Task UpdateVocabularyAsync(string profileWords, CancellationToken cancellationToken = default)
    {
        return UpdateConfigurationAsync(null, profileWords, cancellationToken);
    }

    /// <summary>
    /// Replaces the AmiVoice service grammar and acoustic model through the same bounded session replacement
    /// used for vocabulary changes. No-op changes resolve without reconnecting.
    /// </summary>
    public Task UpdateRecognitionLanguageAsync(
        RecognitionLanguage language,
        string profileWords,
        CancellationToken cancellationToken = default)
    {
        return UpdateConfigurationAsync(language, profileWords, cancellationToken);
    }

    /// <summary>
    /// Records the requested language and profile words and returns a task that completes once the
    /// service acknowledges a session started with them. A null language keeps the current desired
    /// language. Callers whose request matches what is already applied return at once without
    /// reconnecting.
    /// </summary>
    private async Task UpdateConfigurationAsync(
        RecognitionLanguage? language,
        string profileWords,
        CancellationToken cancellationToken)
    {
        Task waiter;
        lock (stateGate)
        {
            if (finishing || closing)
            {
                throw new OperationCanceledException("音声認識を停止しています。");
            }

            if (failure is not null)
            {
                throw new InvalidOperationException("音声認識接続が終了しています。", failure);
            }

            var nextLanguage = language ?? desiredLanguage;

            // Nothing differs and no earlier change is still in flight, so there is nothing to
            // wait for.
            if (nextLanguage == desiredLanguage &&
                desiredProfileWords == profileWords &&
                appliedRevision == desiredRevision)
            {
                return;
            }

            var languageChanged = nextLanguage != desiredLanguage;
            var profileChanged = desiredProfileWords != profileWords;
            desiredLanguage = nextLanguage;
            desiredProfileWords = profileWords;

            // The start command sends profile words only for Japanese. A profile-only change under
            // another language is stored but needs no new session.
            if (!languageChanged &&
                nextLanguage != RecognitionLanguage.Japanese &&
                appliedRevision == desiredRevision)
            {
                return;
            }

            // With no change here but an earlier revision still pending, the revision is not
            // bumped and this caller waits on the in-flight revision.
            if (languageChanged || profileChanged)
            {
                desiredRevision++;
            }
            // A new request clears a block set by an earlier failed reload attempt.
            reloadBlocked = false;
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            vocabularyWaiters.Add((desiredRevision, completion));
            waiter = completion.Task;
        }

        // Starts the reload now if the session is idle. Otherwise it is retried after the next
        // final result, audio packet or start acknowledgement.
        ScheduleVocabularyReload();

        await waiter.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Builds and sends the start command from the desired configuration and marks the session as
    /// awaiting 's'. The caller must hold sendGate. Snapshotting startingRevision here lets the 's'
    /// handler apply exactly what was sent, even if desired changes meanwhile.
    /// </summary>
    private async Task SendStartCommandLockedAsync(CancellationToken token)
    {
        string profile;
        RecognitionLanguage language;
        lock (stateGate)
        {
            // A new session counts as a renewal, so the 9-minute silence window restarts.
            lastSpeechOrRenewalByteOffset = receivedAudioByteCount;
            awaitingStart = true;
            startingRevision = desiredRevision;
            startingLanguage = desiredLanguage;
            language = startingLanguage;
            profile = desiredProfileWords;
            // Until the service reports speech times, fallbacks point at the start of this session
            // on the continuous timeline.
            lastStartMilliseconds = epochTimelineOffsetMilliseconds;
            lastEndMilliseconds = epochTimelineOffsetMilliseconds;
            // If no 's' arrives within transitionTimeout, the run fails.
            ArmTransitionTimeoutLocked();
        }

        // Selects the service grammar per language. An unlisted enum value throws before anything
        // is sent.
        var grammar = language switch
        {
            RecognitionLanguage.Japanese => "-a-general",
            RecognitionLanguage.English => "-a-general-en",
            RecognitionLanguage.Chinese => "-a-general-zh",
            RecognitionLanguage.Korean => "-a-general-ko",
            _ => throw new ArgumentOutOfRangeException(nameof(language))
        };
        // resultUpdatedInterval asks for interim updates every 500 ms. The key is placed in plain
        // text in the command.
        var value = "s LSB16K " + grammar +
            " authorization=" + appKey + " resultUpdatedInterval=500";
        if (language == RecognitionLanguage.Japanese && !string.IsNullOrWhiteSpace(profile))
        {
            // Double quotes inside the profile are backslash-escaped so the value stays one quoted
            // parameter.
            value += " profileWords=\"" + profile.Replace("\"", "\\\"") + "\"";
        }

        await SendTextLockedAsync(value, token);
    }

    /// <summary>
    /// Queues or sends one chunk of PCM. Every chunk advances receivedAudioByteCount, so timeline
    /// offsets stay aligned with the caller's audio whether or not it is sent right away.
    /// </summary>
    public async Task SendAudioAsync(ReadOnlyMemory<byte> pcm16kMono, CancellationToken cancellationToken = default)
    {
        // Empty chunks are ignored before taking the gate, so they never fail or advance offsets.
        if (pcm16kMono.IsEmpty)
        {
            return;
        }

        await sendGate.WaitAsync(cancellationToken);
        try
        {
            lock (stateGate)
            {
                if (failure is not null)
                    throw new InvalidOperationException("音声認識接続が終了しています。", failure);
                if (finishing || closing)
                    throw new InvalidOperationException("音声認識は停止処理中です。");
                // startOffset is where this chunk begins on the caller's timeline. Queued chunks
                // keep it for epoch calculation.
                var startOffset = receivedAudioByteCount;
                receivedAudioByteCount += pcm16kMono.Length;
                if (!ready)
                {
                    // The queue is capped at 1,000 chunks or 960,000 bytes, which is 30 seconds at
                    // 32,000 bytes per second. Exceeding either fails the run through the catch
                    // below.
                    if (pendingAudio.Count >= 1_000 || pendingAudioByteCount + pcm16kMono.Length > 960_000)
                    {
                        throw new InvalidOperationException("AmiVoiceへの接続待ち音声が上限に達しました。");
                    }
                    // Copied because the caller's memory may be reused after this call returns.
                    pendingAudio.Enqueue(new PendingAudio(pcm16kMono.ToArray(), startOffset));
                    pendingAudioByteCount += pcm16kMono.Length;
                    return;
                }
            }

            await SendAudioPacketLockedAsync(pcm16kMono, cancellationToken);
            // Audio advances the silence counter, so this may trigger the 9-minute renewal.
            ScheduleVocabularyReload();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Cancellation by the caller leaves the run alive. Any other error, including a send
            // timeout, fails it.
            Fail(error);
            throw;
        }
        finally
        {
            sendGate.Release();
        }
    }

    /// <summary>
    /// Stops accepting audio and configuration changes, cancels pending update waiters, and sends
    /// "e" if a session is ready. If a start or reload handshake is in progress, the 's' or 'e'
    /// handler finishes instead. The socket is always closed afterward.
    /// </summary>
    public async Task FinishAsync(CancellationToken cancellationToken = default)
    {
        await sendGate.WaitAsync(cancellationToken);
        try
        {
            lock (stateGate)
            {
                // From here UpdateConfigurationAsync and SendAudioAsync throw, and no reload is
                // scheduled.
                finishing = true;
                foreach (var waiter in vocabularyWaiters)
                {
                    waiter.Task.TrySetCanceled();
                }
                vocabularyWaiters.Clear();
            }

            var shouldSendFinishCommand = false;
            lock (stateGate)
            {
                // When not ready, a start is pending and its handler sends "e" after flushing the
                // queue, or a reload's 'e' handler completes finished.
                if (ready && failure is null)
                {
                    ready = false;
                    endingForFinish = true;
                    ArmTransitionTimeoutLocked();
                    shouldSendFinishCommand = true;
                }
            }
            if (shouldSendFinishCommand)
            {
                try
                {
                    // The service replies with 'e', which completes finished.
                    await SendTextLockedAsync("e", cancellationToken);
                }
                catch (Exception error)
                {
                    Fail(error);
                    throw;
                }
            }
        }
        finally
        {
            sendGate.Release();
        }

        try
        {
            // Give the provider time to deliver the final utterance. A caller cancellation still takes precedence.
            await finished.Task.WaitAsync(transitionTimeout * 2 + TimeSpan.FromSeconds(4), cancellationToken);
        }
        finally
        {
            // Always close our side; leaving the WebSocket open afterward would leak sockets and buffers.
            await CloseAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Starts at most one background reload at a time, and only when CanReloadLocked allows it.
    /// </summary>
    private void ScheduleVocabularyReload()
    {
        lock (stateGate)
        {
            if (!CanReloadLocked() || reloadTask is not null)
            {
                return;
            }

            // Runs off the caller's thread because it waits on sendGate, which the caller may
            // hold.
            reloadTask = Task.Run(PrepareVocabularyReloadAsync);
        }
    }

    /// <summary>
    /// True only while a session is ready and idle between utterances, and a configuration change
    /// is pending or nine minutes of audio have passed since the last speech or renewal.
    /// </summary>
    private bool CanReloadLocked()
    {
        // Renew the session when the configuration changed, or after a long stretch without
        // speech or renewal, so a continuous run does not reach the provider's session limit.
        const long sessionRenewalBytes = 16_000L * 2 * 60 * 9; // 9 minutes
        var elapsed = receivedAudioByteCount - lastSpeechOrRenewalByteOffset;
        return ready && !hasPendingUtterance && !finishing && !closing &&
            failure is null && !reloadBlocked &&
            (desiredRevision != appliedRevision || elapsed >= sessionRenewalBytes);
    }

    /// <summary>
    /// Ends the current session with "e" so the 'e' handler restarts it with the desired
    /// configuration. The check is repeated under both locks because state may have changed since
    /// scheduling.
    /// </summary>
    private async Task PrepareVocabularyReloadAsync()
    {
        try
        {
            await sendGate.WaitAsync(lifetime.Token);
            try
            {
                lock (stateGate)
                {
                    if (!CanReloadLocked()) return;
                    ready = false;
                    endingForReload = true;
                    // The next session's timeline starts at the audio received so far. Audio
                    // arriving after this is queued.
                    nextEpochByteOffset = receivedAudioByteCount;
                    ArmTransitionTimeoutLocked();
                }
                try
                {
                    await SendTextLockedAsync("e", lifetime.Token);
                }
                catch (Exception error)
                {
                    // A send failure fails the whole run, which also faults any configuration
                    // waiters.
                    Fail(error);
                }
            }
            finally
            {
                sendGate.Release();
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Unblock vocabulary callers and stop further reload attempts.
            lock (stateGate)
            {
                // Errors other than lifetime cancellation stop reloads until a new configuration
                // request clears this flag.
                reloadBlocked = true;
                foreach (var waiter in vocabularyWaiters) waiter.Task.TrySetException(error);
                vocabularyWaiters.Clear();
            }
        }
        finally
        {
            lock (stateGate)
            {
                reloadTask = null;
            }
            // Reschedules in case a change arrived while this reload held the slot.
            ScheduleVocabularyReload();
        }
    }

    /// <summary>
    /// Reads whole messages from the current socket and hands text messages to HandleMessageAsync
    /// one at a time. Handling is awaited, so no new message is read while a handler waits on
    /// sendGate or reconnects.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        // 64 KB per read. Longer messages are assembled across reads in the MemoryStream.
        var buffer = new byte[1024 * 64];
        try
        {
            // socket is read on each pass, so after recovery the loop continues on the replacement
            // socket.
            while (!token.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    // A close frame ends the loop. The finally block fails the run unless the
                    // close was expected.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }

                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    // GetBuffer exposes the stream's backing array, which can be longer than the
                    // message, so the length bounds the decode.
                    await HandleMessageAsync(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length), token);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Includes errors thrown by handlers, such as a recovery refused within 30 seconds.
            Fail(error);
        }
        finally
        {
            var unexpectedClose = false;
            lock (stateGate)
            {
                // The loop ending is expected only after CloseAsync set closing or after finished
                // completed.
                unexpectedClose = !closing && !finished.Task.IsCompleted;
            }
            if (unexpectedClose)
            {
                Fail(new InvalidOperationException("AmiVoiceとの接続が終了しました。"));
            }
        }
    }

    /// <summary>
    /// Dispatches one service message by its first character. The body is the text after the
    /// character and its separator. 's', 'p' and 'e' with a body are service errors. 'S', 'E' and
    /// 'U' track speech and interim text. 'A' and 'R' carry final results as JSON.
    /// </summary>
    private async Task HandleMessageAsync(string message, CancellationToken token)
    {
        if (message.Length == 0)
        {
            return;
        }

        var kind = message[0];
        var body = message.Length > 2 ? message[2..].Trim() : "";

        switch (kind)
        {
            // Start acknowledgement. An empty body means success, and the queue is flushed before
            // the session is marked ready.
            case 's':
                if (body.Length > 0)
                {
                    Fail(new InvalidOperationException(body));
                    return;
                }

                // Holding sendGate keeps new audio queued, not sent, until the backlog has gone
                // out in order.
                await sendGate.WaitAsync(token);
                try
                {
                    lock (stateGate)
                    {
                        // A late or duplicate 's', or one after failure, is ignored.
                        if (!awaitingStart || failure is not null)
                        {
                            return;
                        }
                        awaitingStart = false;
                        transitionCancellation?.Cancel();
                    }
                    // Each chunk is dequeued under the lock but sent outside it, since stateGate
                    // must not be held across an await.
                    while (true)
                    {
                        PendingAudio nextAudio;
                        lock (stateGate)
                        {
                            if (pendingAudio.Count == 0) break;
                            nextAudio = pendingAudio.Dequeue();
                            pendingAudioByteCount -= nextAudio.Data.Length;
                        }
                        await SendAudioPacketLockedAsync(nextAudio.Data, token);
                    }
                    bool shouldFinish;
                    lock (stateGate)
                    {
                        // Waiters for this revision or earlier are released. Later ones keep
                        // waiting for the next restart.
                        appliedRevision = startingRevision;
                        appliedLanguage = startingLanguage;
                        foreach (var waiter in vocabularyWaiters.Where(x => x.Revision <= appliedRevision))
                        {
                            waiter.Task.TrySetResult();
                        }
                        vocabularyWaiters.RemoveAll(x => x.Revision <= appliedRevision);
                        shouldFinish = finishing;
                        // When finishing, the session ends straight after the flush instead of
                        // accepting audio.
                        ready = !finishing;
                        if (shouldFinish)
                        {
                            endingForFinish = true;
                            ArmTransitionTimeoutLocked();
                        }
                    }
                    started.TrySetResult();
                    if (shouldFinish)
                    {
                        await SendTextLockedAsync("e", token);
                    }
                }
                finally
                {
                    sendGate.Release();
                }
                // If the configuration changed again during the handshake, another reload starts
                // now.
                ScheduleVocabularyReload();
                break;

            // This specific rejection is recovered by reconnecting with a fresh key. It applies
            // only when a key provider was given.
            case 'p' when body == "can't feed audio data to recognizer server" && recoveryKeyProvider is not null:
                await RecoverSilenceConnectionAsync(token);
                break;
            case 'p' when body.Length > 0:
                Fail(new InvalidOperationException(body));
                break;
            // Speech start. The time is relative to the service session, so the epoch offset
            // converts it to the caller's timeline.
            case 'S':
                lock (stateGate)
                {
                    lastSpeechOrRenewalByteOffset = receivedAudioByteCount;
                }
                lock (stateGate)
                {
                    hasPendingUtterance = true;
                }
                if (long.TryParse(body, out var startTime))
                {
                    lastStartMilliseconds = epochTimelineOffsetMilliseconds + startTime;
                }
                break;
            // Speech end, stored for results that carry no end time.
            case 'E':
                if (long.TryParse(body, out var endTime))
                {
                    lastEndMilliseconds = epochTimelineOffsetMilliseconds + endTime;
                }
                break;
            // Interim update. Speech counts as activity and blocks reloads until the final result.
            case 'U':
                lock (stateGate)
                {
                    lastSpeechOrRenewalByteOffset = receivedAudioByteCount;
                }
                lock (stateGate)
                {
                    hasPendingUtterance = true;
                }
                var interim = Decode(body);
                if (interim?.Text is { Length: > 0 } text)
                {
                    InterimUpdated?.Invoke(text);
                }
                break;
            // 'A' and 'R' are treated alike: both decode a final result and end the pending
            // utterance.
            case 'A':
            case 'R':
                lock (stateGate)
                {
                    lastSpeechOrRenewalByteOffset = receivedAudioByteCount;
                }
                var response = Decode(body);
                if (response is null)
                {
                    break;
                }

                // A confidence rejection is reported as a result with empty text, not as an error.
                var recognitionRejected = response.IsConfidenceThresholdRejection;
                var recognitionFailed = false;

                if (!string.IsNullOrEmpty(response.Code) || !string.IsNullOrEmpty(response.Message))
                {
                    // AmiVoice's confidence reject withholds a final snapshot, but the socket remains usable.
                    // The producer decides how to abort the rest of that utterance; it is not a session failure.
                    if (!recognitionRejected)
                    {
                        // An "Aborted" code or message ends the whole run. Other codes only raise
                        // ErrorOccurred and skip the result.
                        if (string.Equals(response.Code?.Trim(), "Aborted", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(response.Message?.Trim(), "Aborted", StringComparison.OrdinalIgnoreCase))
                        {
                            Fail(new InvalidOperationException("Aborted"));
                            break;
                        }
                        ErrorOccurred?.Invoke(!string.IsNullOrEmpty(response.Message) ? response.Message : response.Code ?? "認識結果を取得できませんでした");
                        recognitionFailed = true;
                    }
                }

                // Results with empty text and no rejection are dropped, but the interim text is
                // still cleared.
                if (!recognitionFailed && (recognitionRejected || !string.IsNullOrEmpty(response.Text)))
                {
                    var result = response.Results?.FirstOrDefault();
                    // Times come from the first result when present, shifted by the epoch offset.
                    // For example, with offset 100,000 and starttime 1,200 the start is 101,200
                    // ms. If a time is null, the last 'S' or 'E' time is used.
                    ResultReceived?.Invoke(new AcpRecognition(
                        recognitionRejected ? "" : response.Text,
                        (epochTimelineOffsetMilliseconds + result?.StartTime) ?? lastStartMilliseconds,
                        (epochTimelineOffsetMilliseconds + result?.EndTime) ?? lastEndMilliseconds,
                        result?.Confidence,
                        new AcpRecognitionMetadata
                        {
                            EventType = kind.ToString(),
                            UtteranceID = response.UtteranceID,
                            ResponseText = response.Text,
                            ResultText = result?.Text,
                            Code = response.Code,
                            Message = response.Message,
                            RuleName = result?.RuleName,
                            Tokens = result?.Tokens?.Select(token =>
                            {
                                // Token times are shifted by the same epoch offset. A null token
                                // time stays null.
                                return new AcpRecognitionToken
                                {
                                    Written = token.Written,
                                    Spoken = token.Spoken,
                                    StartMilliseconds = epochTimelineOffsetMilliseconds + token.StartTime,
                                    EndMilliseconds = epochTimelineOffsetMilliseconds + token.EndTime,
                                    Confidence = token.Confidence,
                                    Label = token.Label,
                                    Language = token.Language
                                };
                            }).ToList() ?? [],
                            RawResponseJSON = body,
                            DetectedStartMilliseconds = lastStartMilliseconds,
                            DetectedEndMilliseconds = lastEndMilliseconds
                        },
                        appliedLanguage));
                }
                // Clears the interim display whether or not a result was raised.
                InterimUpdated?.Invoke("");
                lock (stateGate)
                {
                    hasPendingUtterance = false;
                }
                // The utterance is over, so a deferred reload may run now.
                ScheduleVocabularyReload();
                break;

            case 'e' when body.Length > 0:
                Fail(new InvalidOperationException(body));
                break;

            // End acknowledgement. It either restarts the session for a reload or completes the
            // run.
            case 'e':
                await sendGate.WaitAsync(token);
                try
                {
                    bool restart;
                    lock (stateGate)
                    {
                        // An 'e' not caused by a reload or finish is ignored.
                        if (!endingForReload && !endingForFinish)
                        {
                            break;
                        }
                        transitionCancellation?.Cancel();
                        // A reload restarts unless finishing. When finishing, it still restarts if
                        // audio is queued, so that audio is sent before the final end.
                        restart = endingForReload && (!finishing || pendingAudio.Count > 0);
                        endingForReload = false;
                        endingForFinish = false;
                        hasPendingUtterance = false;
                        if (restart)
                        {
                            // Converts bytes to milliseconds at 32 bytes per ms. For example, a
                            // next epoch at byte 3,200,000 gives an offset of 100,000 ms. The
                            // first queued chunk's offset is preferred because that is where the
                            // new session's audio begins.
                            epochTimelineOffsetMilliseconds = (pendingAudio.Count > 0 ? pendingAudio.Peek().StartByteOffset : nextEpochByteOffset) / 32;
                        }
                    }
                    if (restart)
                    {
                        await SendStartCommandLockedAsync(token);
                    }
                    else
                    {
                        // No restart is due, so FinishAsync's wait completes.
                        finished.TrySetResult();
                    }
                }
                finally
                {
                    sendGate.Release();
                }
                break;
        }
    }

    /// <summary>
    /// Replaces the socket after the service refuses audio: it resets session state, drops the old
    /// socket, fetches a new key, connects a replacement and sends a new start command. It runs
    /// inside the receive loop, which resumes on the new socket.
    /// </summary>
    private async Task RecoverSilenceConnectionAsync(CancellationToken token)
    {
        await sendGate.WaitAsync(token);
        try
        {
            lock (stateGate)
            {
                // Stopping or a failure takes precedence, and the refusal is then ignored.
                if (closing || finishing || failure is not null)
                {
                    return; // A recovery triggered by silence loses the race against product Stop.
                }
                // A second refusal within 30 seconds of the last recovery throws into the receive
                // loop, which fails the run.
                if (lastRecoveryAt is { } previous &&
                    DateTimeOffset.UtcNow - previous < TimeSpan.FromSeconds(30))
                {
                    throw new InvalidOperationException("音声認識の再接続後も接続が拒否されています。録音は継続します。");
                }
                lastRecoveryAt = DateTimeOffset.UtcNow;
                ready = false;
                awaitingStart = false;
                endingForReload = false;
                endingForFinish = false;
                hasPendingUtterance = false;
                transitionCancellation?.Cancel();
                // Queued and new audio are measured from here, so the reconnect gap stays on the
                // caller's timeline.
                nextEpochByteOffset = receivedAudioByteCount;
            }
            // Abort drops the old connection without a close handshake. sendGate is held, so no
            // send is using it.
            socket.Abort();
            socket.Dispose();
        }
        finally
        {
            sendGate.Release();
        }

        // Clear any interim text left from the rejected session.
        InterimUpdated?.Invoke("");
        // The key fetch and the connect are each limited to transitionTimeout.
        var key = await recoveryKeyProvider!(token).WaitAsync(transitionTimeout, token);
        var replacement = recoverySocketFactory();
        try
        {
            if (replacement is ClientWebSocket replacementSocket)
            {
                await replacementSocket.ConnectAsync(Endpoint, token).WaitAsync(transitionTimeout, token);
            }

            await sendGate.WaitAsync(token);
            try
            {
                lock (stateGate)
                {
                    // Only closing or failure stops the swap here. A finish requested meanwhile is
                    // handled by the 's' reply.
                    if (closing || failure is not null)
                    {
                        replacement.Dispose();
                        return; // Session ended while the replacement connection was being prepared.
                    }
                    socket = replacement;
                    appKey = key;
                    // Preserve the reconnect gap on the caller's continuous audio timeline.
                    epochTimelineOffsetMilliseconds = (pendingAudio.Count > 0
                        ? pendingAudio.Peek().StartByteOffset
                        : nextEpochByteOffset) / 32;
                }
                // Queued audio is flushed when this start is acknowledged.
                await SendStartCommandLockedAsync(token);
            }
            finally
            {
                sendGate.Release();
            }
        }
        catch
        {
            // Any failure before the swap disposes the replacement. The exception reaches the
            // receive loop, which fails the run.
            replacement.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Replaces any running transition watchdog with a new one. The caller must hold stateGate.
    /// </summary>
    private void ArmTransitionTimeoutLocked()
    {
        transitionCancellation?.Cancel();
        transitionCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        transitionCancellation = cancellation;
        // Fire-and-forget: the watchdog reports through Fail, not through this task.
        _ = WatchTransitionAsync(cancellation.Token);
    }

    /// <summary>
    /// Fails the run if the token is not cancelled within transitionTimeout.
    /// </summary>
    private async Task WatchTransitionAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(transitionTimeout, token);
            // The token is passed so Fail can drop the timeout if the acknowledgement cancelled it
            // just after the delay ended.
            Fail(new TimeoutException("AmiVoiceの認識切り替えがタイムアウトしました。録音を保存してから認識を再開してください。"), token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Records the first error, faults every waiter and both completion tasks, then cancels
    /// lifetime and raises ErrorOccurred and ConnectionFailed. Later calls, calls after closing and
    /// stale timeouts do nothing.
    /// </summary>
    private void Fail(Exception error, CancellationToken transitionToken = default)
    {
        lock (stateGate)
        {
            // A transition timeout is armed just before a terminal command is sent. If the provider
            // wins that narrow race, its terminal completion is already authoritative. A timer fired
            // after that point must not overwrite that completion.
            if (failure is not null || closing || transitionToken.IsCancellationRequested) return;
            failure = error;
            ready = false;
            transitionCancellation?.Cancel();
            foreach (var waiter in vocabularyWaiters) waiter.Task.TrySetException(error);
            vocabularyWaiters.Clear();
            // TrySet is used because started or finished may already have completed normally.
            started.TrySetException(error);
            finished.TrySetException(error);
        }
        ErrorOccurred?.Invoke(error.Message);
        // Cancelling lifetime stops the receive loop and any pending sends or reloads.
        lifetime.Cancel();
        ConnectionFailed?.Invoke(error.Message);
    }

    /// <summary>
    /// Marks the run closed, cancels waiters and background work, half-closes the socket and waits
    /// for the receive loop. A failed reload or receive loop has already recorded its error, so the
    /// awaits here do not throw for those.
    /// </summary>
    private async Task CloseAsync(CancellationToken token)
    {
        Task? reload;
        lock (stateGate)
        {
            closing = true;
            // The key is cleared so later code cannot send a start command with it.
            appKey = "";
            transitionCancellation?.Cancel();
            foreach (var waiter in vocabularyWaiters) waiter.Task.TrySetCanceled();
            vocabularyWaiters.Clear();
            reload = reloadTask;
        }
        lifetime.Cancel();
        if (reload is not null)
        {
            // Waited before taking sendGate so a reload holding the gate can release it first.
            await reload;
        }

        await sendGate.WaitAsync(token);
        try
        {
            // CloseOutputAsync sends the close frame without waiting for the peer's. A
            // WebSocketException is ignored because the run is ending anyway.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                try
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, token);
                }
                catch (WebSocketException)
                {
                }
            }
        }
        finally
        {
            sendGate.Release();
        }

        // The receive loop already saw lifetime cancelled, so this wait ends once its current read
        // or handler returns.
        if (receiveTask is not null)
        {
            await receiveTask;
        }
    }

    /// <summary>
    /// Closes the run, then disposes the socket and synchronization objects.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await CloseAsync(CancellationToken.None);
        socket.Dispose();
        transitionCancellation?.Dispose();
        sendGate.Dispose();
        lifetime.Dispose();
    }

    /// <summary>
    /// Parses a result body. Malformed JSON raises ErrorOccurred and returns null, so the caller
    /// skips that message.
    /// </summary>
    private AcpResponse? Decode(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<AcpResponse>(json);
        }
        catch (JsonException error)
        {
            ErrorOccurred?.Invoke("認識結果JSONを読み取れません: " + error.Message);
            return null;
        }
    }

    /// <summary>
    /// Sends PCM as one binary message prefixed with the byte 'p'. The caller must hold sendGate.
    /// </summary>
    private async Task SendAudioPacketLockedAsync(ReadOnlyMemory<byte> pcm, CancellationToken token)
    {
        // Rent may return a larger array, so only the first pcm.Length + 1 bytes are sent.
        var packet = ArrayPool<byte>.Shared.Rent(pcm.Length + 1);
        try
        {
            packet[0] = (byte)'p';
            pcm.CopyTo(packet.AsMemory(1, pcm.Length));
            await SendPacketLockedAsync(packet.AsMemory(0, pcm.Length + 1), WebSocketMessageType.Binary, token);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(packet);
        }
    }

    private ValueTask SendTextLockedAsync(string value, CancellationToken token) =>
        SendPacketLockedAsync(Encoding.UTF8.GetBytes(value), WebSocketMessageType.Text, token);

    /// <summary>
    /// Sends one whole message, limited by transitionTimeout, the caller's token and lifetime.
    /// </summary>
    private async ValueTask SendPacketLockedAsync(ReadOnlyMemory<byte> packet, WebSocketMessageType type, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        deadline.CancelAfter(transitionTimeout);
        try
        {
            await socket.SendAsync(packet, type, endOfMessage: true, deadline.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested && !lifetime.IsCancellationRequested)
        {
            throw new TimeoutException("AmiVoiceへの音声送信がタイムアウトしました。録音は継続します。");
        }
    }

    /// <summary>
    /// A queued chunk and its byte offset on the caller's timeline.
    /// </summary>
    private sealed record PendingAudio(byte[] Data, long StartByteOffset);

    /// <summary>
    /// JSON body of 'U', 'A' and 'R' messages. Code and Message default to empty when absent.
    /// </summary>
    private sealed class AcpResponse
    {
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        [JsonPropertyName("results")] public List<AcpResult>? Results { get; set; }
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("utteranceid")] public string? UtteranceID { get; set; }
        [JsonIgnore]
        public bool IsConfidenceThresholdRejection =>
            (Code + " " + Message).Contains("confidence is below the threshold", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One recognition hypothesis. Only the first result in a response is used.
    /// </summary>
    private sealed class AcpResult
    {
        [JsonPropertyName("tokens")] public List<AcpToken>? Tokens { get; set; }
        [JsonPropertyName("confidence")] public double? Confidence { get; set; }
        [JsonPropertyName("starttime")] public long? StartTime { get; set; }
        [JsonPropertyName("endtime")] public long? EndTime { get; set; }
        [JsonPropertyName("rulename")] public string? RuleName { get; set; }
        [JsonPropertyName("text")] public string? Text { get; set; }
    }

    /// <summary>
    /// One word with its written and spoken forms. Times are relative to the service session.
    /// </summary>
    private sealed class AcpToken
    {
        [JsonPropertyName("written")] public string Written { get; set; } = "";
        [JsonPropertyName("spoken")] public string? Spoken { get; set; }
        [JsonPropertyName("confidence")] public double? Confidence { get; set; }
        [JsonPropertyName("starttime")] public long? StartTime { get; set; }
        [JsonPropertyName("endtime")] public long? EndTime { get; set; }
        [JsonPropertyName("label")] public string? Label { get; set; }
        [JsonPropertyName("language")] public string? Language { get; set; }
    }
}
