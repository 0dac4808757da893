namespace LannoRex.Link.Fakes;

/// <summary>
/// A pretend device for trying the link without one. It answers the client's writes as the device
/// would and sends what the device itself sends, as notifications; every HitEvery seconds it is hit.
/// </summary>
public abstract class FakeTransport : IDeviceTransport
{
    /// <summary>Seconds between pretend hits when HitEvery is not above zero.</summary>
    private const double DefaultHitEvery = 5.0;

    private readonly CancellationTokenSource _stop = new();

    /// <summary>Held while the pretend device answers a write or is hit, which come on different threads.</summary>
    protected readonly object Gate = new();
    protected readonly Random Random = new();

    public double HitEvery { get; set; }

    protected abstract string ShortName { get; }

    public event Action<byte[]>? Notified;
    public event Action<string>? Lost;
    public event Action<string, string>? Log;
    public event Action<int>? Battery;

    public Task<ConnectResult> ConnectAsync(CancellationToken token)
    {
        _ = HitLoop(TimeSpan.FromSeconds(HitEvery > 0 ? HitEvery : DefaultHitEvery), _stop.Token);
        Say("info", "Connected to a pretend " + ShortName + ".");
        return Task.FromResult(ConnectResult.Ok());
    }

    public abstract void Write(byte[] data);

    /// <summary>A pretend device hears registrations on its one channel.</summary>
    public void WriteRegister(byte[] data) => Write(data);

    /// <summary>One pretend hit, sent as the device sends one.</summary>
    protected abstract void Hit();

    protected void Send(byte[] data) => Notified?.Invoke(data);

    protected void Say(string level, string text) => Log?.Invoke(level, text);

    /// <summary>A value between low and high.</summary>
    protected float Between(double low, double high) => (float)(low + Random.NextDouble() * (high - low));

    private async Task HitLoop(TimeSpan every, CancellationToken token)
    {
        try
        {
            while (true)
            {
                await Task.Delay(every, token).ConfigureAwait(false);
                lock (Gate) { Hit(); }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose() => _stop.Cancel();
}
