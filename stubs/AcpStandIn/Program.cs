// AcpStandIn: a plain stand-in for the AmiVoice ACP speech recognition service, so that Mibevan.Core's
// AcpRecognitionClient (WebSocket API, /v1/nolog/) and AcpAsyncRecognitionClient (asynchronous HTTP API,
// /v2/recognitions) can run where AmiVoice cannot be reached. It recognises no words: it finds utterances in the
// audio by frame energy, and answers in the formats the clients read, with placeholder text whose tokens are the
// voiced stretches of each utterance. It accepts only the app key in its setting ACP_STANDIN_APPKEY.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

// Both endpoints find utterances by frame energy rather than recognising speech. A job posted to
// /v2/recognitions is worked out in full before the post returns, so the first poll already gives
// completed or error, whereas the real asynchronous API first reports queued and processing states
// while it works.
var app = WebApplication.CreateBuilder(args).Build();
var appKey = app.Configuration["ACP_STANDIN_APPKEY"];
bool Accepted(string? key) => !string.IsNullOrEmpty(appKey) && key == appKey;
string[] grammars = ["-a-general", "-a-general-en", "-a-general-zh", "-a-general-ko"];
var jobs = new ConcurrentDictionary<string, object>();

app.UseWebSockets();

app.Map("/v1/nolog/", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var replies = new List<string>();
    UtteranceFinder? finder = null;
    var buffer = new byte[64 * 1024];
    try
    {
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult received;
            do
            {
                received = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, context.RequestAborted);
                    return;
                }
                message.Write(buffer, 0, received.Count);
            }
            while (!received.EndOfMessage);

            var data = message.ToArray();
            if (received.MessageType == WebSocketMessageType.Binary)
            {
                if (finder is not null && data.Length > 0 && data[0] == 'p')
                    for (var offset = 1; offset + 1 < data.Length; offset += 2)
                        finder.Add(BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(offset)));
            }
            else if (Encoding.UTF8.GetString(data) is var command && command.StartsWith("s "))
            {
                var words = command.Split(' ');
                var key = words.FirstOrDefault(word => word.StartsWith("authorization="))?["authorization=".Length..];
                if (!Accepted(key)) replies.Add("s unauthorized app key");
                else if (words.Length < 3 || !grammars.Contains(words[2])) replies.Add("s unsupported grammar");
                else
                {
                    replies.Add("s");
                    // The audio format named in the second word of the s command is never read:
                    // samples are always taken as 16 kHz little-endian 16-bit, whereas the real
                    // service decodes the format that word names.
                    finder = new UtteranceFinder(16000,
                        start => replies.Add($"S {start}"),
                        utterance => replies.AddRange($"E {utterance.End}", "A " + JsonSerializer.Serialize(new
                        {
                            results = new[] { utterance.Result },
                            utteranceid = Guid.NewGuid().ToString("N"),
                            text = utterance.Text,
                            code = "",
                            message = ""
                        })));
                }
            }
            else if (command == "e")
            {
                finder?.Finish();
                finder = null;
                replies.Add("e");
            }

            foreach (var reply in replies)
                await socket.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, context.RequestAborted);
            replies.Clear();
        }
    }
    catch (Exception error) when (error is WebSocketException or OperationCanceledException)
    {
        // The client dropped the socket.
    }
});

app.MapPost("/v2/recognitions", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    // The grammar field d, which the real asynchronous API requires, is neither checked nor read
    // here.
    if (!Accepted(form["u"])) return Results.Json(new { code = "-", message = "unauthorized app key" }, statusCode: 401);
    using var audio = new MemoryStream();
    if (form.Files["a"] is { } file) await file.CopyToAsync(audio);
    var id = Guid.NewGuid().ToString("N");
    jobs[id] = Job(audio.ToArray());
    return Results.Json(new { sessionid = id, text = "" });
});

app.MapGet("/v2/recognitions/{id}", (string id, HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    if (!Accepted(authorization.StartsWith("Bearer ") ? authorization["Bearer ".Length..] : null))
        return Results.Json(new { code = "-", message = "unauthorized app key" }, statusCode: 401);
    return jobs.TryGetValue(id, out var job) ? Results.Json(job) : Results.NotFound();
});

app.Run();

static object Job(byte[] wave)
{
    if (ReadWave(wave) is not var (sampleRate, samples))
        return new { status = "error", error_message = "unsupported audio format" };
    var utterances = new List<Utterance>();
    var finder = new UtteranceFinder(sampleRate, _ => { }, utterances.Add);
    foreach (var sample in samples) finder.Add(sample);
    finder.Finish();
    if (utterances.Count == 0) return new { status = "error", error_message = "no speech found in the audio" };
    return new
    {
        status = "completed",
        utteranceid = Guid.NewGuid().ToString("N"),
        text = string.Concat(utterances.Select(utterance => utterance.Text)),
        segments = utterances.Select(utterance => new { results = new[] { utterance.Result }, text = utterance.Text })
    };
}

// The first channel of a 16-bit PCM WAV file.
static (int SampleRate, short[] Samples)? ReadWave(byte[] data)
{
    if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
        return null;
    int channels = 0, sampleRate = 0, bits = 0;
    for (var offset = 12; offset + 8 <= data.Length;)
    {
        var chunk = Encoding.ASCII.GetString(data, offset, 4);
        var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + 4)), (uint)(data.Length - offset - 8));
        var body = data.AsSpan(offset + 8, size);
        if (chunk == "fmt " && size >= 16 && BinaryPrimitives.ReadUInt16LittleEndian(body) == 1)
        {
            channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
            sampleRate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
            bits = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
        }
        else if (chunk == "data" && bits == 16 && channels > 0 && sampleRate > 0)
        {
            var samples = new short[size / (2 * channels)];
            for (var index = 0; index < samples.Length; index++)
                samples[index] = BinaryPrimitives.ReadInt16LittleEndian(body[(index * 2 * channels)..]);
            return (sampleRate, samples);
        }
        offset += 8 + size + (size & 1);
    }
    return null;
}

sealed record Utterance(long Start, long End, List<(long Start, long End)> Tokens, double Confidence)
{
    const string Word = "音声";

    public string Text => string.Concat(Enumerable.Repeat(Word, Tokens.Count));

    public object Result => new
    {
        tokens = Tokens.Select(token => new { written = Word, spoken = "おんせい", confidence = Confidence, starttime = token.Start, endtime = token.End }),
        confidence = Confidence,
        starttime = Start,
        endtime = End,
        rulename = "",
        text = Text
    };
}

// Splits audio into 10 ms frames; a frame whose RMS level reaches SpeechLevel is voiced. An utterance runs from
// its first voiced frame until 400 ms of quiet, or until Finish; each unbroken voiced stretch in it is a token.
sealed class UtteranceFinder(int sampleRate, Action<long> started, Action<Utterance> ended)
{
    const double SpeechLevel = 1000;
    const int QuietFramesToEnd = 40;
    readonly int frameLength = Math.Max(1, sampleRate / 100);
    readonly List<(int Start, int End)> runs = [];
    double energy;
    int filled, frame;

    public void Add(short sample)
    {
        energy += (double)sample * sample;
        if (++filled < frameLength) return;
        if (Math.Sqrt(energy / filled) >= SpeechLevel)
        {
            if (runs.Count == 0) started(Milliseconds(frame));
            if (runs.Count > 0 && runs[^1].End == frame) runs[^1] = (runs[^1].Start, frame + 1);
            else runs.Add((frame, frame + 1));
        }
        energy = 0;
        filled = 0;
        frame++;
        if (runs.Count > 0 && frame - runs[^1].End >= QuietFramesToEnd) Finish();
    }

    public void Finish()
    {
        if (runs.Count == 0) return;
        var voiced = runs.Sum(run => run.End - run.Start);
        ended(new Utterance(
            Milliseconds(runs[0].Start),
            Milliseconds(runs[^1].End),
            [.. runs.Select(run => (Milliseconds(run.Start), Milliseconds(run.End)))],
            Math.Round((double)voiced / (runs[^1].End - runs[0].Start), 2)));
        runs.Clear();
    }

    long Milliseconds(int frames) => frames * 1000L * frameLength / sampleRate;
}
