using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Operator.Recording;

/// <summary>
/// One raw input of an ffmpeg run: the options that declare it, and the writer that feeds its pipe.
/// </summary>
internal sealed class FfmpegPipeInput
{
    public FfmpegPipeInput(string inputArgs, Func<Stream, CancellationToken, Task> writeAsync)
    {
        InputArgs = inputArgs;
        WriteAsync = writeAsync;
    }

    public string InputArgs { get; }
    public Func<Stream, CancellationToken, Task> WriteAsync { get; }
}

/// <summary>
/// Starts ffmpeg and waits for it. Each raw input gets a pipe of its own: on Windows a named pipe,
/// which ffmpeg opens like a file, elsewhere a Unix socket in the temp folder, which ffmpeg opens
/// through its unix: protocol. Either way it is the same pipe server on this side.
/// </summary>
internal static class FfmpegProcess
{
    // How long a writer may still be busy after the recorder closed its pipes, before its pipe is
    // shut under it so ffmpeg sees the end of every input and can finish the file.
    private const double WriterGraceSeconds = 5.0;

    /// <summary>
    /// Runs ffmpeg with one input pipe per <paramref name="inputs"/> entry, in order, then
    /// <paramref name="outputArgs"/> and the output file. Returns ffmpeg's exit code; a cancelled
    /// run, or one whose pipes were never opened, is killed and returns the code it died with.
    /// </summary>
    public static async Task<int> RunWithPipesAsync(string exePath, IReadOnlyList<FfmpegPipeInput> inputs, string outputArgs,
        string outputPath, Action<string> onStderrLine, Action? onPipesConnected, CancellationToken cancellationToken,
        Func<long>? pipesClosedAt = null)
    {
        bool windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        string id = Guid.NewGuid().ToString("N").Substring(0, 12);
        var pipes = new NamedPipeServerStream[inputs.Count];
        var args = new StringBuilder("-hide_banner -nostdin -y");
        try
        {
            for (int i = 0; i < inputs.Count; i++)
            {
                // .NET puts a Unix pipe at the path it is named by when that path is absolute.
                string name = windows ? $"operator_{id}_{i}" : Path.Combine(Path.GetTempPath(), $"operator_{id}_{i}");
                pipes[i] = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                args.Append(' ').Append(inputs[i].InputArgs)
                    .Append(" -i \"").Append(windows ? @"\\.\pipe\" + name : "unix:" + name).Append('"');
            }
            args.Append(' ').Append(outputArgs).Append(' ').Append(Constants.Recording.OutputFormatArg)
                .Append(" \"").Append(outputPath).Append('"');

            using var process = Start(exePath, args.ToString(), onStderrLine, out Task exited);
            using var onCancel = cancellationToken.Register(() => Kill(process));
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            int connected = 0;
            var feeds = new Task[inputs.Count];
            for (int i = 0; i < inputs.Count; i++)
            {
                feeds[i] = FeedAsync(pipes[i], inputs[i].WriteAsync, () =>
                {
                    if (Interlocked.Increment(ref connected) == inputs.Count) onPipesConnected?.Invoke();
                }, stop.Token);
            }

            // Process start is much slower under Wine, so the pipes get longer to open there.
            int connectLimitMs = Wine.IsRunning ? Constants.Recording.PipeConnectTimeoutWine : Constants.Recording.PipeConnectTimeout;
            var clock = Stopwatch.StartNew();
            bool killed = false;
            while (!exited.IsCompleted)
            {
                await Task.WhenAny(exited, Task.Delay(250)).ConfigureAwait(false);
                if (exited.IsCompleted) break;

                if (!killed && Volatile.Read(ref connected) < inputs.Count && clock.ElapsedMilliseconds > connectLimitMs)
                {
                    Plugin.Log.LogWarning($"FFmpeg did not open all its input pipes within {connectLimitMs / 1000} s, stopping it.");
                    killed = true;
                    Kill(process);
                }

                long closedAt = pipesClosedAt?.Invoke() ?? 0L;
                if (closedAt != 0L && Stopwatch.GetTimestamp() - closedAt > WriterGraceSeconds * Stopwatch.Frequency)
                {
                    foreach (var pipe in pipes) pipe.Dispose();
                }
            }

            // Waits for the last stderr lines as well.
            process.WaitForExit();
            stop.Cancel();
            await Task.WhenAll(feeds).ConfigureAwait(false);
            return process.ExitCode;
        }
        finally
        {
            foreach (var pipe in pipes) pipe?.Dispose();
        }
    }

    /// <summary>Runs ffmpeg with plain arguments, handing on each stderr line; killed when cancelled.</summary>
    internal static async Task<int> RunAsync(string exePath, string args, Action<string>? onStderrLine, CancellationToken cancellationToken)
    {
        using var process = Start(exePath, args, onStderrLine, out Task exited);
        using (cancellationToken.Register(() => Kill(process)))
        {
            await exited.ConfigureAwait(false);
        }
        process.WaitForExit();
        return process.ExitCode;
    }

    static Process Start(string exePath, string args, Action<string>? onStderrLine, out Task exited)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(exePath, args)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true,
            },
            EnableRaisingEvents = true,
        };
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        process.Exited += (_, _) => done.TrySetResult(true);
        // ffmpeg ends its progress lines with a bare carriage return, which also counts as a line end here.
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null) onStderrLine?.Invoke(e.Data);
        };
        try
        {
            process.Start();
        }
        catch
        {
            process.Dispose();
            throw;
        }
        process.BeginErrorReadLine();
        exited = done.Task;
        return process;
    }

    // Waits for ffmpeg to open the pipe, then lets the writer feed it; closing it is ffmpeg's end of input.
    static async Task FeedAsync(NamedPipeServerStream pipe, Func<Stream, CancellationToken, Task> writeAsync, Action onConnected,
        CancellationToken token)
    {
        try
        {
            await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
            onConnected();
            await writeAsync(pipe, token).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // ffmpeg closed its end.
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
            // The pipe was shut under a writer that did not finish in time.
        }
        finally
        {
            pipe.Dispose();
        }
    }

    static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill();
        }
        catch (InvalidOperationException)
        {
            // Already gone.
        }
    }
}
