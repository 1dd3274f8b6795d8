/*
 * Sends an audio file to an asynchronous speech-recognition HTTP endpoint and turns the finished
 * job into timed `AcpRecognition` items. The caller first calls `SubmitAsync`, which posts the
 * file as a multipart form and returns the job's session id. It then calls `WaitForResultAsync`,
 * which polls the job every 10 seconds and hands a completed response to `DecodeRecognitions`. All
 * times are shifted onto the caller's timeline. `EnsureSuccess` and `GetStatusAsync` turn HTTP 401
 * into `UnauthorizedAccessException`. That exception is the signal both key-provider paths catch
 * to fetch a refreshed key and retry once.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Mibevan.Core.Models;
using Mibevan.Core.Serialization;

namespace Mibevan.Core.Services;

public sealed class AcpAsyncRecognitionClient : IDisposable
{
    /// <summary>
    /// Read from the environment variable on every access, so changing the variable affects the
    /// next request without rebuilding the client.
    /// </summary>
    private static Uri Endpoint => new(Environment.GetEnvironmentVariable("MIBEVAN_ACP_ASYNC_ENDPOINT") ?? "https://acp-api-async.amivoice.com/v2/recognitions");
    private readonly HttpClient httpClient;
    private readonly bool ownsHttpClient;

    public AcpAsyncRecognitionClient(HttpClient? httpClient = null)
    {
        // A client created here gets a 15-minute timeout, and `ownsHttpClient` records that this
        // instance must dispose it.
        this.httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        ownsHttpClient = httpClient is null;
    }

    /// <summary>
    /// Calls `appKey(false)` for the current key. On one `UnauthorizedAccessException` it checks
    /// for cancellation and retries with `appKey(true)`. A second rejection propagates to the
    /// caller.
    /// </summary>
    public async Task<string> SubmitAsync(
        string audioPath,
        Func<bool, Task<string>> appKey,
        string? profileWords,
        RecognitionLanguage language,
        string contentId,
        CancellationToken token = default)
    {
        try
        {
            return await SubmitAsync(audioPath, await appKey(false), profileWords, language, contentId, token);
        }
        catch (UnauthorizedAccessException)
        {
            token.ThrowIfCancellationRequested();
            return await SubmitAsync(audioPath, await appKey(true), profileWords, language, contentId, token);
        }
    }

    /// <summary>
    /// Posts form fields u (key), d (domain string) and a (audio). The response body is read before
    /// `EnsureSuccess`, so an error JSON body can supply the exception message.
    /// </summary>
    public async Task<string> SubmitAsync(
        string audioPath,
        string appKey,
        string? profileWords,
        RecognitionLanguage language,
        string contentId,
        CancellationToken token = default)
    {
        var domain = RecognitionDomain(profileWords, language, contentId);
        using var content = new MultipartFormDataContent("Mibevan-" + Guid.NewGuid().ToString("N"));
        content.Add(new StringContent(appKey), "u");
        content.Add(new StringContent(domain), "d");
        // The file stream belongs to the `StreamContent`, which is disposed along with the
        // multipart content when the method exits.
        var audio = new StreamContent(File.OpenRead(audioPath));
        // Only a `.flac` extension, in any case, is labelled audio/flac. Every other extension is
        // sent as audio/wav.
        audio.Headers.ContentType = new MediaTypeHeaderValue(
            Path.GetExtension(audioPath).Equals(".flac", StringComparison.OrdinalIgnoreCase) ? "audio/flac" : "audio/wav");
        content.Add(audio, "a", "audio" + Path.GetExtension(audioPath));
        using var response = await httpClient.PostAsync(Endpoint, content, token);
        var body = await response.Content.ReadAsStringAsync(token);
        EnsureSuccess(response, body);
        var result = JsonSerializer.Deserialize<Submission>(body, MibevanJson.Options);
        // A success status without a non-blank `sessionid` counts as a failure, so callers never
        // poll with an empty job id.
        if (string.IsNullOrWhiteSpace(result?.SessionId))
            throw new InvalidDataException("ACP非同期APIからジョブIDを取得できませんでした。");
        return result.SessionId;
    }

    /// <summary>
    /// Builds the space-separated d parameter. For example, Japanese, words "a b" and content id x
    /// give "grammarFileNames=-a-general profileWords=a%20b speakerDiarization=False
    /// loggingOptOut=True contentId=x". Profile words are dropped for every other language, and
    /// `contentId` is appended unescaped.
    /// </summary>
    public static string RecognitionDomain(string? profileWords, RecognitionLanguage language, string contentId)
    {
        var domain = "grammarFileNames=" + Engine(language);
        if (language == RecognitionLanguage.Japanese && !string.IsNullOrWhiteSpace(profileWords))
            domain += " profileWords=" + Uri.EscapeDataString(profileWords);
        return domain + " speakerDiarization=False loggingOptOut=True contentId=" + contentId;
    }

    public async Task<IReadOnlyList<AcpRecognition>> WaitForResultAsync(
        string jobId,
        Func<bool, Task<string>> appKey,
        long timelineOffsetMilliseconds,
        long durationMilliseconds,
        Action<AcpAsyncJobStatus>? statusChanged = null,
        CancellationToken token = default)
    {
        // Counts consecutive 401 responses. A success resets it to 0, so a key that expires later
        // during a long wait still gets its own refresh.
        var authorizationRetries = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            StatusResponse response;
            try
            {
                // The first attempt asks for the current key. After a 401, `continue` retries at
                // once, without the 10-second delay, and asks for a refreshed key.
                response = await GetStatusAsync(jobId, await appKey(authorizationRetries > 0), token);
                authorizationRetries = 0;
            }
            catch (UnauthorizedAccessException)
            {
                authorizationRetries++;
                if (authorizationRetries > 1) throw;
                continue;
            }
            // Status names are matched to the enum ignoring case. An unknown status stops polling
            // with an exception rather than looping forever.
            if (!Enum.TryParse<AcpAsyncJobStatus>(response.Status, ignoreCase: true, out var status))
                throw new InvalidDataException("ACP非同期APIから未知の状態を受信しました: " + response.Status);
            // Invoked on every poll, even when the status has not changed.
            statusChanged?.Invoke(status);
            switch (status)
            {
                case AcpAsyncJobStatus.Completed:
                    return DecodeRecognitions(response, timelineOffsetMilliseconds);
                case AcpAsyncJobStatus.Error:
                    var message = response.ErrorMessage ?? response.Message ?? "原因不明のエラー";
                    // A low-confidence failure is treated as an empty result covering the whole
                    // submitted span rather than as an error.
                    if (message.Contains("confidence is below the threshold", StringComparison.OrdinalIgnoreCase))
                        return [RejectedRecognition(timelineOffsetMilliseconds, durationMilliseconds, message)];
                    throw new InvalidOperationException("ファイル認識に失敗しました: " + message);
            }
            // Any status other than Completed or Error waits 10 seconds. Cancellation during the
            // delay ends the wait.
            await Task.Delay(TimeSpan.FromSeconds(10), token);
        }
    }

    private async Task<StatusResponse> GetStatusAsync(string jobId, string appKey, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Endpoint.AbsoluteUri + "/" + Uri.EscapeDataString(jobId)));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", appKey);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await httpClient.SendAsync(request, token);
        var body = await response.Content.ReadAsStringAsync(token);
        // Checked before `EnsureSuccess` so a rejected status request is reported with its own
        // message, and the caller's retry loop can refresh the key.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("ファイル認識用キーを更新できませんでした。");
        EnsureSuccess(response, body);
        return JsonSerializer.Deserialize<StatusResponse>(body, MibevanJson.Options)
            ?? throw new InvalidDataException("ACP非同期APIの応答を読み取れませんでした。");
    }

    /// <summary>
    /// Uses `Results.Segments` when it is non-empty, otherwise the top-level `Segments`, otherwise
    /// nothing. Only the first result of each segment is used.
    /// </summary>
    private static IReadOnlyList<AcpRecognition> DecodeRecognitions(StatusResponse response, long offset)
    {
        var segments = response.Results?.Segments is { Count: > 0 } ? response.Results.Segments : response.Segments ?? [];
        var utteranceId = response.Results?.UtteranceId ?? response.UtteranceId;
        var output = new List<AcpRecognition>();
        foreach (var segment in segments)
        {
            var result = segment.Results.FirstOrDefault();
            var rejected = (segment.Code + " " + segment.Message).Contains("confidence is below the threshold", StringComparison.OrdinalIgnoreCase);
            // A segment with no result and no text is skipped, unless it is a low-confidence
            // rejection, which still yields an empty item.
            if (!rejected && result is null && string.IsNullOrEmpty(segment.Text)) continue;
            // Start is clamped at 0 before the offset is added. End is at least the start. For
            // example, offset 5000, starttime 1200 and endtime 800 give 6200 to 6200.
            var startMilliseconds = offset + Math.Max(0, result?.StartTime ?? 0);
            var endMilliseconds = offset + Math.Max(result?.EndTime ?? result?.StartTime ?? 0, result?.StartTime ?? 0);
            output.Add(new AcpRecognition(
                rejected ? "" : result?.Text ?? segment.Text,
                startMilliseconds,
                endMilliseconds,
                result?.Confidence,
                new AcpRecognitionMetadata
                {
                    EventType = "async",
                    UtteranceID = utteranceId,
                    ResponseText = segment.Text,
                    ResultText = result?.Text,
                    Code = segment.Code,
                    Message = segment.Message,
                    RuleName = result?.RuleName,
                    DetectedStartMilliseconds = startMilliseconds,
                    DetectedEndMilliseconds = endMilliseconds,
                    Tokens = result?.Tokens?.Select(item => new AcpRecognitionToken
                    {
                        Written = item.Written,
                        Spoken = item.Spoken,
                        StartMilliseconds = item.StartTime.HasValue ? offset + item.StartTime.Value : null,
                        EndMilliseconds = item.EndTime.HasValue ? offset + item.EndTime.Value : null,
                        Confidence = item.Confidence,
                        Label = item.Label,
                        Language = item.Language,
                    }).ToList() ?? [],
                    RawResponseJSON = JsonSerializer.Serialize(segment, MibevanJson.Options),
                }));
        }
        // A completed job that yields no items is reported as bad data rather than returned as an
        // empty list.
        if (output.Count == 0) throw new InvalidDataException("ACP非同期APIの完了応答に認識結果がありません。");
        return output;
    }

    /// <summary>
    /// Builds an empty, confidence-less item from `offset` to `offset + duration`, with code "o"
    /// and a fixed raw JSON body, because the error response carries no segment to serialize.
    /// </summary>
    private static AcpRecognition RejectedRecognition(long offset, long duration, string message)
        => new("", offset, offset + duration, null, new AcpRecognitionMetadata
        {
            EventType = "async",
            Code = "o",
            Message = message,
            DetectedStartMilliseconds = offset,
            DetectedEndMilliseconds = offset + duration,
            RawResponseJSON = "{\"status\":\"error\",\"error_message\":\"confidence is below the threshold\"}",
        });

    /// <summary>
    /// Any other language throws here, so `RecognitionDomain` fails before a request is sent.
    /// </summary>
    private static string Engine(RecognitionLanguage language) => language switch
    {
        RecognitionLanguage.Japanese => "-a-general",
        RecognitionLanguage.English => "-a-general-en",
        RecognitionLanguage.Chinese => "-a-general-zh",
        RecognitionLanguage.Korean => "-a-general-ko",
        _ => throw new ArgumentOutOfRangeException(nameof(language)),
    };

    /// <summary>
    /// A non-401 failure takes its message from the body's `error_message` or `message` fields when
    /// the body parses. Otherwise the message names the HTTP status code.
    /// </summary>
    private static void EnsureSuccess(HttpResponseMessage response, string body)
    {
        if (response.IsSuccessStatusCode) return;
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("ファイル認識用キーが拒否されました。");
        string? message = null;
        try
        {
            var envelope = JsonSerializer.Deserialize<ErrorEnvelope>(body, MibevanJson.Options);
            message = envelope?.ErrorMessage ?? envelope?.Message;
        }
        catch (JsonException) { }
        throw new InvalidOperationException(message ?? $"ACP非同期APIへの接続に失敗しました（HTTP {(int)response.StatusCode}）。");
    }

    public void Dispose()
    {
        // An injected `HttpClient` is left for its owner to dispose.
        if (ownsHttpClient) httpClient.Dispose();
    }

    private sealed record ErrorEnvelope(
        [property: JsonPropertyName("error_message")] string? ErrorMessage,
        string? Message);

    /// <summary>
    /// Only `SessionId` is used by `SubmitAsync`.
    /// </summary>
    private sealed record Submission(
        [property: JsonPropertyName("sessionid")] string? SessionId,
        string? Code,
        string? Message);

    /// <summary>
    /// Status, segments and utterance id may arrive either at the top level or nested under
    /// `results`. `DecodeRecognitions` checks the nested form first.
    /// </summary>
    private sealed class StatusResponse
    {
        public string Status { get; set; } = "";
        [JsonPropertyName("error_message")] public string? ErrorMessage { get; set; }
        public AsyncResults? Results { get; set; }
        public List<AsyncSegment>? Segments { get; set; }
        [JsonPropertyName("utteranceid")] public string? UtteranceId { get; set; }
        public string? Code { get; set; }
        public string? Message { get; set; }
    }
    private sealed class AsyncResults
    {
        [JsonPropertyName("utteranceid")] public string? UtteranceId { get; set; }
        public List<AsyncSegment> Segments { get; set; } = [];
    }
    /// <summary>
    /// Non-null defaults let `DecodeRecognitions` concatenate code and message and call
    /// `Results.FirstOrDefault` even when the JSON omits these fields.
    /// </summary>
    private sealed class AsyncSegment
    {
        public string Code { get; set; } = "";
        public string Message { get; set; } = "";
        public List<AsyncResult> Results { get; set; } = [];
        public string Text { get; set; } = "";
    }
    private sealed class AsyncResult
    {
        public string? Text { get; set; }
        public List<AsyncToken>? Tokens { get; set; }
        public double? Confidence { get; set; }
        /// <summary>
        /// Times are milliseconds relative to the submitted audio. `DecodeRecognitions` adds the
        /// timeline offset to them.
        /// </summary>
        [JsonPropertyName("starttime")] public long? StartTime { get; set; }
        [JsonPropertyName("endtime")] public long? EndTime { get; set; }
        [JsonPropertyName("rulename")] public string? RuleName { get; set; }
    }
    private sealed class AsyncToken
    {
        public string Written { get; set; } = "";
        public string? Spoken { get; set; }
        /// <summary>
        /// Token times are shifted by the offset without the clamping applied to result times.
        /// </summary>
        [JsonPropertyName("starttime")] public long? StartTime { get; set; }
        [JsonPropertyName("endtime")] public long? EndTime { get; set; }
        public double? Confidence { get; set; }
        public string? Label { get; set; }
        public string? Language { get; set; }
    }
}
