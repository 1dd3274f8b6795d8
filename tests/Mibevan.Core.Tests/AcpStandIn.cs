/*
 * Runs the stubs/AcpStandIn project as a child `dotnet run` process on a free port and sets both
 * endpoint variables to point at it. It blocks until the port accepts TCP connections. It also
 * builds the 16 kHz tone-and-silence PCM and WAV files that the tests feed to it. xUnit creates
 * one instance per collection, so every test in the collection shares the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Mibevan.Core.Tests;

/// <summary>Starts stubs/AcpStandIn on a free loopback port and points both ACP endpoint settings at it.</summary>
public sealed class AcpStandIn : IDisposable
{
    public const string AppKey = "stand-in-key";
    readonly Process process;

    /// <summary>
    /// Binding port 0 lets the OS choose a free port. The listener is stopped before returning, so
    /// the caller can bind that port itself.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public AcpStandIn()
    {
        var port = FreePort();

        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        var start = new ProcessStartInfo("dotnet",
            ["run", "--project", Path.Combine(root, "stubs", "AcpStandIn"), "--", "--urls", $"http://127.0.0.1:{port}"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["ACP_STANDIN_APPKEY"] = AppKey, ["Logging__LogLevel__Default"] = "Warning" }
        };
        process = Process.Start(start)!;
        // The empty handlers with asynchronous reads keep draining the redirected output, so the
        // child never blocks on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        Environment.SetEnvironmentVariable("MIBEVAN_ACP_ENDPOINT", $"ws://127.0.0.1:{port}/v1/nolog/");
        Environment.SetEnvironmentVariable("MIBEVAN_ACP_ASYNC_ENDPOINT", $"http://127.0.0.1:{port}/v2/recognitions");
        // The loop polls with a TCP connect every 200 ms. The exception filter lets the
        // SocketException escape once the three-minute deadline passes or the process has exited.
        var deadline = DateTime.UtcNow.AddMinutes(3);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !process.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    public void Dispose()
    {
        // `dotnet run` starts the server as a child process, so the whole tree is killed.
        process.Kill(entireProcessTree: true);
        process.Dispose();
    }

    /// <summary>16 kHz 16-bit mono PCM: each part is a stretch of silence or of a 440 Hz tone.</summary>
    public static byte[] Pcm(params (int Milliseconds, bool Tone)[] parts)
    {
        // At 16 kHz each millisecond is 16 samples. For example, (500, false) gives 8000 zero
        // samples, which is 16000 bytes. Tones have amplitude 8000.
        var samples = parts.SelectMany(part => Enumerable.Range(0, part.Milliseconds * 16)
            .Select(index => part.Tone ? (short)(8000 * Math.Sin(2 * Math.PI * 440 * index / 16000)) : (short)0));
        return samples.SelectMany(BitConverter.GetBytes).ToArray();
    }

    /// <summary>
    /// Writes a 44-byte canonical RIFF header in front of the data: PCM format, 1 channel, 16000
    /// Hz, byte rate 32000 (16000 × 2), block align 2, 16 bits. The RIFF size is 36 plus the data
    /// length.
    /// </summary>
    public static string Wave(string folder, byte[] pcm)
    {
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".wav");
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        writer.Write(36 + pcm.Length);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(16000);
        writer.Write(32000);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(pcm.Length);
        writer.Write(pcm);
        return path;
    }
}

[CollectionDefinition(nameof(AcpStandIn))]
public sealed class AcpStandInCollection : ICollectionFixture<AcpStandIn>;
