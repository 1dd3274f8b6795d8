// Recognises a 16 kHz 16-bit mono WAV file with the ACP asynchronous API at MIBEVAN_ACP_ASYNC_ENDPOINT
// and prints the transcript as SRT.
using Mibevan.Core.Models;
using Mibevan.Core.Services;

// Submits the WAV file for asynchronous Japanese recognition, waits for the results, splits each
// result into segments, gives every segment one fixed speaker label and writes them to standard
// output as SRT.
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: Mibevan.Core.Example <audio.wav> <app key>");
    return 1;
}
var (path, appKey) = (args[0], args[1]);
// Treats everything after a 44-byte header as 16 kHz 16-bit mono, which is 32 bytes per
// millisecond: a 320,044-byte file gives 320,000 / 32 = 10,000 ms, and a file shorter than the
// header gives 0.
var durationMilliseconds = Math.Max(0, new FileInfo(path).Length - 44) / 32;

using var client = new AcpAsyncRecognitionClient();
var job = await client.SubmitAsync(path, appKey, null, RecognitionLanguage.Japanese, Guid.NewGuid().ToString("N"));
var recognitions = await client.WaitForResultAsync(job, _ => Task.FromResult(appKey), 0, durationMilliseconds);

var items = recognitions
    .SelectMany(recognition => RecognitionResultSegmenter.Split(recognition, RecognitionLanguage.Japanese))
    .Select(recognition => new TranscriptItem
    {
        Id = Guid.NewGuid(),
        Text = recognition.Text,
        StartMilliseconds = recognition.StartMilliseconds,
        EndMilliseconds = recognition.EndMilliseconds,
        Confidence = recognition.Confidence,
        Acp = recognition.Acp,
        Label = "話者1"
    });
Console.Write(TranscriptExportService.Export(items, MibevanSessionType.Media, TranscriptExportFormat.Srt));
return 0;
