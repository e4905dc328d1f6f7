/*
 * Drives BleBluetoothManager against the simulated converter end to end: it scans until a device
 * is found, connects, sends the module-list command and checks that the reply, which arrives as
 * several notifications, reaches OnReceived as one packet. It then connects again while still
 * connected and checks that replies keep arriving.
 */
using SeldeNex.Enums;
using SeldeNex.Interfaces;
using SeldeNex.Models.Bluetooth;
using SeldeNex.Models.Protocols;

namespace SeldeNex.Tests;

public class BluetoothTests
{
    [Fact]
    public async Task BleManager_ScansConnectsAndReassemblesChunkedReply()
    {
        var manager = new BleBluetoothManager();
        BluetoothDeviceInfo? found = null;
        var connected = new TaskCompletionSource();
        var packets = new List<byte[]>();
        manager.OnDiscovered += device => found = device;
        manager.OnStateChanged += e => { if (e.BluetoothConnectionState == BluetoothConnectionState.Connected) connected.TrySetResult(); };
        manager.OnReceived += packet => { lock (packets) packets.Add(packet); };

        manager.Connect(null!);
        var device = await TestDevice.WaitFor(() => found);
        Assert.Equal("c1c10000-1500-4000-8000-00000000abcd", device.Address);

        await manager.ConnectToDeviceAsync(device);
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(BluetoothConnectionState.Connected, manager.ConnectionState);

        // The module list of two modules is 8 + 2 + 34 = 44 bytes: three notifications.
        await manager.SendPacket(MeteoProtocol.COMMAND_101());
        var reply = await TestDevice.WaitFor(() => { lock (packets) return packets.FirstOrDefault(); });
        Assert.Equal(44, reply.Length);
        // The length field is little-endian and counts only the body: 36 is command 0x65, count 2
        // and two 17-byte records; the last byte checked is the first module's id, 3.
        Assert.Equal(new byte[] { 0x01, 36, 0, 0xda, 0xa5, 0x13, 0xd6, 0xcb, 0x65, 2, 3 }, reply[..11]);
        // Offset 27 is the first byte of the second record, so the second module's id is 9.
        Assert.Equal(9, reply[8 + 2 + 17]);

        // Connecting again to the converter that is still connected subscribes anew: replies still arrive.
        connected = new TaskCompletionSource();
        await manager.ConnectToDeviceAsync(device);
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        lock (packets) packets.Clear();
        await manager.SendPacket(MeteoProtocol.COMMAND_101());
        Assert.Equal(44, (await TestDevice.WaitFor(() => { lock (packets) return packets.FirstOrDefault(); })).Length);

        await manager.Disconnect();
        manager.Dispose();
    }
}
