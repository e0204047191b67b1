/*
 * The named pipe through which a second copy of the program and other programs on this machine
 * (a browser extension's helper) hand JSON messages to the running copy. Each connection carries
 * one UTF-8 message, read to its end; a non-empty message raises MessageReceived on the listening
 * thread. A broken connection is dropped and listening goes on until Dispose.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace VideoDownloader.App.Services;

public sealed class PipeServer : IDisposable
{
    public const string PipeName = "VideoD.App.Pipe";

    private readonly CancellationTokenSource _stop = new();

    public event Action<string>? MessageReceived;

    public void Start() => Task.Run(ListenAsync);

    private async Task ListenAsync()
    {
        var pipe = NewPipe();
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token);
            }
            catch
            {
                // A client that broke off while the pipe waited leaves an instance that can't be reused.
                await pipe.DisposeAsync();
                pipe = NewPipe();
                continue;
            }
            // The next instance listens before this one closes, so a client that connects in
            // between is not lost.
            await using var connected = pipe;
            pipe = NewPipe();
            try
            {
                var message = await new StreamReader(connected, Encoding.UTF8).ReadToEndAsync(_stop.Token);
                if (!string.IsNullOrWhiteSpace(message)) MessageReceived?.Invoke(message);
            }
            catch { }
        }
        await pipe.DisposeAsync();
    }

    private static NamedPipeServerStream NewPipe() => new(PipeName, PipeDirection.In,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>
    /// Returns false, without throwing, when no copy accepts the connection within timeoutMs.
    /// </summary>
    public static bool TrySendToRunningInstance(string json, int timeoutMs)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(timeoutMs);
            pipe.Write(Encoding.UTF8.GetBytes(json));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose() => _stop.Cancel();
}
