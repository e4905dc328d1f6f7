/*
 * Prepares the test process once, before any test runs, by pointing the app's data directory at a
 * new temp folder, naming the converter config file, installing the device layer against the app
 * assembly and fixing the default culture. Test parallelization is off for the whole assembly,
 * because the environment variables and culture set here are process-wide. ConnectAsync and
 * WaitFor poll for conditions that event callbacks set. RecordingBluetoothManager forwards every
 * member to a TestBluetoothManager and keeps each packet sent through it.
 */
using System.Runtime.CompilerServices;
using SeldeNex.Enums;
using SeldeNex.Interfaces;
using SeldeNex.Models.Bluetooth;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeldeNex.Tests;

/// <summary>
/// Every test runs on the stand-in phone, with its data in a fresh folder and the stand-in
/// converter reading this folder's test-converter.json.
/// </summary>
internal static class TestDevice
{
    /// <summary>
    /// A module initializer runs once when the assembly loads, ahead of any test code, so every
    /// test sees these settings.
    /// </summary>
    [ModuleInitializer]
    internal static void Install()
    {
        // CreateTempSubdirectory makes a new, uniquely named folder on each run, so files written
        // by an earlier run are not picked up.
        Environment.SetEnvironmentVariable("SELDENEX_DATA_DIR", Directory.CreateTempSubdirectory("seldenex-tests").FullName);
        Environment.SetEnvironmentVariable("SELDENEX_CONVERTER", Path.Combine(AppContext.BaseDirectory, "test-converter.json"));
        Microsoft.Maui.StandInDevice.Install(typeof(MainApplication).Assembly);
        // Threads that set no culture of their own then format numbers and dates the same way on
        // every machine.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
    }

    /// <summary>Scans with the manager and connects it to the stand-in converter.</summary>
    public static async Task ConnectAsync(SeldeNex.Models.MeteoManager manager)
    {
        BluetoothDeviceInfo? found = null;
        // The handler keeps the latest device reported and stays subscribed after this method
        // returns.
        manager.OnDiscovered += d => found = d;
        manager.Connect();
        // The inner WaitFor polls until a device has been reported, then connects to it; it throws
        // after 15 s if none is found.
        await manager.ConnectToDeviceAsync(await WaitFor(() => found));
        // WaitFor needs a reference type, so the count check maps to an empty string on success
        // and to null to keep polling; the connection counts as ready once two meteos are listed.
        await WaitFor(() => manager.Meteos.Count == 2 ? "" : null);
    }

    /// <summary>
    /// Calls probe at once and then after each 50 ms pause, returning its first non-null result;
    /// with the default 15000 ms that is at most about 300 probes before TimeoutException.
    /// </summary>
    public static async Task<T> WaitFor<T>(Func<T?> probe, int timeoutMs = 15000) where T : class
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            // The empty property pattern matches any non-null value and binds it.
            if (probe() is { } value)
                return value;
            await Task.Delay(50);
        }
        throw new TimeoutException("condition not met");
    }
}

/// <summary>The app's TestBluetoothManager, recording each command frame sent to it.</summary>
internal sealed class RecordingBluetoothManager : IBluetoothManager
{
    /// <summary>
    /// Each recorder owns its own inner manager, which Dispose releases.
    /// </summary>
    private readonly TestBluetoothManager _device = new();

    /// <summary>
    /// The list also serves as the lock object, guarding adds in SendPacket against reads in
    /// Commands.
    /// </summary>
    public List<byte[]> Sent { get; } = [];

    public BluetoothDeviceInfo SelectedDeviceInfo => _device.SelectedDeviceInfo;
    public BluetoothConnectionState ConnectionState => _device.ConnectionState;

    /// <summary>
    /// The accessors hand subscriptions straight to the inner manager, which raises the events
    /// itself.
    /// </summary>
    public event Action<BluetoothStateChangedEventArgs> OnStateChanged { add => _device.OnStateChanged += value; remove => _device.OnStateChanged -= value; }
    public event Action<byte[]> OnReceived { add => _device.OnReceived += value; remove => _device.OnReceived -= value; }
    public event Action<byte[]> OnShooterProReceived { add => _device.OnShooterProReceived += value; remove => _device.OnShooterProReceived -= value; }
    public event Action<BluetoothDeviceInfo> OnDiscovered { add => _device.OnDiscovered += value; remove => _device.OnDiscovered -= value; }
    public event Action<string> OnError { add => _device.OnError += value; remove => _device.OnError -= value; }

    public ICollection<BluetoothDeviceInfo> GetDevices() => _device.GetDevices();
    public void Connect(BluetoothDeviceInfo deviceInfo) => _device.Connect(deviceInfo);
    public Task ConnectToDeviceAsync(BluetoothDeviceInfo dev) => _device.ConnectToDeviceAsync(dev);
    public Task Disconnect() => _device.Disconnect();

    public Task SendPacket(byte[] data)
    {
        // The packet is recorded before forwarding, so it appears even if the inner send then
        // throws.
        lock (Sent)
            Sent.Add(data);
        return _device.SendPacket(data);
    }

    /// <summary>The command codes sent (body byte 0), with their first argument.</summary>
    public List<(byte Command, byte Argument)> Commands()
    {
        // Each packet's body starts after an 8-byte prefix, so bytes 8 and 9 are the command code
        // and its first argument.
        lock (Sent)
            return Sent.Select(p => (p[8], p[9])).ToList();
    }

    public void Dispose() => _device.Dispose();
}
