/*
 * PipeServer through its real pipe name: with no listener a send fails within its timeout; a
 * listening server hands on each non-empty message whole and in order, and an empty connection
 * does not stop it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using VideoDownloader.App.Services;

namespace VideoDownloader.Tests;

public class PipeServerTests
{
    [Fact]
    public async Task MessagesArriveWholeAndInOrderOnlyWhileListening()
    {
        var watch = Stopwatch.StartNew();
        Assert.False(PipeServer.TrySendToRunningInstance("{\"type\":\"activate\"}", 500));
        Assert.True(watch.ElapsedMilliseconds < 3000);

        var received = new ConcurrentQueue<string>();
        using var server = new PipeServer();
        server.MessageReceived += received.Enqueue;
        server.Start();
        var first = "{\"type\":\"download\",\"kind\":\"page\",\"pageUrl\":\"http://127.0.0.1/a\",\"pageTitle\":\"Çığ ş\"}";
        var second = "{\"type\":\"activate\"}";
        Assert.True(PipeServer.TrySendToRunningInstance(first, 5000));
        Assert.True(PipeServer.TrySendToRunningInstance("", 5000));
        Assert.True(PipeServer.TrySendToRunningInstance(second, 5000));

        for (var i = 0; i < 100 && received.Count < 2; i++) await Task.Delay(50);
        await Task.Delay(200);
        Assert.Equal([first, second], received);
    }
}
