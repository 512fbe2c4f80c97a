/*
 * Presents an outgoing audio connection as a write-only Stream. Each Write copies the bytes into a
 * bounded queue and returns at once, while a dedicated background loop drains the queue and hands
 * chunks to IcecastService. The loop retries failed sends with reconnects; once a chunk cannot be
 * delivered, it raises ConnectionLost and stops. Dispose cancels the loop, closes the queue and
 * waits briefly for the loop to end.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace StreamBoss.Services.Audio;

public sealed class IcecastOutputStream : Stream
{
    private readonly IcecastService _svc;
    private readonly Channel<byte[]> _ch;
    private readonly Task _sendTask;
    private readonly CancellationTokenSource _cts = new();
    private int _disposed;

    public event Action? ConnectionLost;

    public IcecastOutputStream(IcecastService svc)
    {
        _svc = svc;
        // Holds at most four chunks; when full, the oldest is discarded, so writers never block on
        // a slow connection.
        _ch = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(4)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });
        // LongRunning gives the loop its own thread, which blocks on the async loop until it
        // finishes.
        _sendTask = Task.Factory.StartNew(
            () => SendLoopAsync(_cts.Token).GetAwaiter().GetResult(),
            _cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        // The copy lets callers reuse their buffer as soon as Write returns.
        var copy = new byte[count];
        Buffer.BlockCopy(buffer, offset, copy, 0, count);
        // Once Dispose completes the writer, TryWrite returns false and the chunk is dropped.
        _ch.Writer.TryWrite(copy);
    }

    private async Task SendLoopAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var chunk in _ch.Reader.ReadAllAsync(ct))
            {
                if (!await SendWithReconnectAsync(chunk, ct))
                {
                    // Raised on the sending thread; after it fires nothing more is sent, and
                    // queued chunks stay unsent.
                    ConnectionLost?.Invoke();
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    // Send audio with automatic reconnect + backoff. Retries up to 5 times (~30s).
    // Returns false if all retries fail — caller should treat this as a fatal broadcast error.
    private async Task<bool> SendWithReconnectAsync(byte[] chunk, CancellationToken ct)
    {
        const int maxAttempts = 5;
        int attempt = 0;
        // attempt runs 0..5, so there are at most six sends; the waits before retries are 2, 4, 6,
        // 8 and 10 seconds.
        while (attempt <= maxAttempts)
        {
            if (ct.IsCancellationRequested) return false;
            if (attempt > 0)
            {
                try { await Task.Delay(attempt * 2000, ct); }
                catch (OperationCanceledException) { return false; }

                // A failed reconnect counts as an attempt without trying a send.
                if (!await _svc.ReconnectAsync(ct))
                {
                    attempt++;
                    continue;
                }
            }

            // Each send gets 5 seconds; a timeout lands in the generic catch and counts as a
            // failed attempt, while cancellation of ct ends the loop.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(5000);
            try
            {
                await _svc.SendAudioAsync(chunk, timeout.Token);
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return false;
            }
            catch
            {
                attempt++;
            }
        }
        return false;
    }

    protected override void Dispose(bool disposing)
    {
        // The exchange makes teardown run once, even with repeated or concurrent Dispose calls.
        if (disposing && Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _cts.Cancel();
            _ch.Writer.TryComplete();
            try { _sendTask.Wait(2000); } catch { }
            _cts.Dispose();
        }
        base.Dispose(disposing);
    }

    public override bool CanRead   => false;
    public override bool CanSeek   => false;
    public override bool CanWrite  => true;
    public override long Length    => throw new NotSupportedException();
    public override long Position  { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush()   { }
    public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
    public override long Seek(long off, SeekOrigin org) => throw new NotSupportedException();
    public override void SetLength(long value)  => throw new NotSupportedException();
}
