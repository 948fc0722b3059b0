/*
 * Reads weight from a serial scale and keeps the latest reading in CurrentWeight and IsStable for
 * callers to read. ReloadSettings must run before ReconnectAsync for changed settings to take
 * effect. Reconnecting closes the old port, opens the new one, and starts a poll loop only for
 * drivers that have a request command. Incoming bytes are buffered until a line ends, and then
 * parsed with the driver descriptor's parser.
 */
using System.IO.Ports;
using System.Text;
using BridaVex.Shared.Configuration;

namespace BridaVex.Shared.Services.Scales;

/// <summary>Reads the weight of the serial scale set in the settings (port, baud, driver, polling).</summary>
public sealed class ScaleReaderService
{
    /// <summary>
    /// Holds a partial line between DataReceived events until its CR or LF arrives.
    /// </summary>
    private readonly StringBuilder _buffer = new();
    /// <summary>
    /// Starts as plain defaults until ReloadSettings loads the saved ones.
    /// </summary>
    private ClientSettings _settings = new();
    private SerialPort? _port;
    private CancellationTokenSource? _pollCts;

    public static ScaleReaderService Instance { get; } = new();

    public double CurrentWeight { get; private set; }
    public bool IsStable { get; private set; }
    public string? LastError { get; private set; }

    public static IEnumerable<string> AvailablePorts() => SerialPort.GetPortNames().OrderBy(p => p);

    public void ReloadSettings() => _settings = SettingsService.Load();

    /// <summary>Closes the open port and opens the configured one; false with LastError when it cannot.</summary>
    public Task<bool> ReconnectAsync() => Task.Run(() =>
    {
        // Closing first cancels any previous poll loop and releases the old port, so a reconnect
        // never leaves two ports reading.
        Close();
        var driver = ScaleDriverRegistry.GetDescriptor(_settings.ScaleDriverId ?? "");
        try
        {
            // With no port name COM1 is used, and a baud rate of zero or less falls back to 9600.
            var port = new SerialPort(_settings.ScalePortName ?? "COM1", _settings.ScaleBaudRate > 0 ? _settings.ScaleBaudRate : 9600)
            {
                ReadTimeout = 500,
                WriteTimeout = 500
            };
            // SerialPort raises DataReceived on a secondary thread, so OnData runs off the UI
            // thread.
            port.DataReceived += (_, _) => OnData(port);
            port.Open();
            _port = port;
            LastError = null;
            if (_settings.ScalePollEnabled && driver.PollCommand is { } command)
            {
                _pollCts = new CancellationTokenSource();
                // The interval is clamped to 100–2000 ms, so 50 becomes 100 and 5000 becomes 2000.
                // The task is not awaited, and it ends when its token is cancelled.
                _ = PollAsync(port, command, Math.Clamp(_settings.ScalePollIntervalMs, 100, 2000), _pollCts.Token);
            }

            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    });

    private void Close()
    {
        _pollCts?.Cancel();
        _pollCts = null;
        try
        {
            _port?.Dispose();
        }
        catch
        {
            /* the port may already be gone */
        }

        _port = null;
        // The reading resets to zero and unstable, so an old weight does not survive a reconnect.
        CurrentWeight = 0;
        IsStable = false;
    }

    private async Task PollAsync(SerialPort port, string command, int intervalMs, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                port.Write(command);
                await Task.Delay(intervalMs, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // A failed write records the error and stops polling until the next reconnect.
                LastError = ex.Message;
                return;
            }
        }
    }

    /// <summary>Every complete line (CR or LF) that holds a weight updates the reading.</summary>
    private void OnData(SerialPort port)
    {
        try
        {
            _buffer.Append(port.ReadExisting());
            var text = _buffer.ToString();
            // Only text up to the last line break is parsed. Given "ST,GS, 0.750kg\r\nST,G", the
            // complete line is read and "ST,G" stays buffered.
            var end = text.LastIndexOfAny(['\r', '\n']);
            if (end < 0)
                return;
            _buffer.Remove(0, end + 1);
            // Lines are taken in order, so the last parsable weight in a burst becomes the
            // reading.
            foreach (var line in text[..end].Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                if (ScaleDriverDescriptor.TryParse(line, out var kg, out var stable))
                {
                    CurrentWeight = kg;
                    IsStable = stable;
                }
            }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
    }
}
