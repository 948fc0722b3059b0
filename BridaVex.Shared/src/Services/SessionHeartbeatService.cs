namespace BridaVex.Shared.Services;

/// <summary>Keeps the login's seat alive on the server while the program is open.</summary>
public sealed class SessionHeartbeatService(ApiClient api)
{
    private Timer? _timer;

    public static TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(60);

    public void Start()
    {
        Stop();
        _timer = new Timer(async _ =>
        {
            try
            {
                await api.HeartbeatAsync();
            }
            catch
            {
                /* the next beat tries again */
            }
        }, null, TimeSpan.Zero, Interval);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
