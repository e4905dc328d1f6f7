/*
 * Checks MeteoManager's side of the converter protocol over RecordingBluetoothManager, whose
 * Commands() lists sent commands as command and argument pairs: the order of commands on connect
 * and when periodic readings restart, sleep and wake commands, and how received records become
 * modules and history. It also checks that settings and the saved device list outlive one manager,
 * that spoken readings repeat until VoiceMeteo is cleared, and that an AppManager over the
 * simulated converter shows that converter's modules and carries out sleep and wake.
 */
using Microsoft.Extensions.DependencyInjection;
using SeldeNex.Extensions;
using SeldeNex.Interfaces;
using SeldeNex.Models;
using SeldeNex.Models.Domains;

namespace SeldeNex.Tests;

public class MeteoManagerTests
{
    [Fact]
    public async Task Connect_ListAndPeriodicRecordsBecomeModulesAndHistory()
    {
        var device = new RecordingBluetoothManager();
        var manager = new MeteoManager(device);
        var changes = 0;
        manager.OnMeteoStateChanged += () => Interlocked.Increment(ref changes);

        manager.Connect();
        await TestDevice.WaitFor(() => changes >= 3 ? "" : null);

        Assert.Equal(new byte[] { 0x01, 0x15, 0x16, 0x17 }, manager.Meteos.Select(m => m.Id));
        Assert.All(manager.Meteos, m =>
        {
            Assert.True(m.IsEnabled);
            Assert.InRange(m.WindSpeed, 0, 9);
            Assert.InRange(m.WindDirection, 0, 89);
            Assert.InRange(m.Temperature, 18, 21);
            Assert.InRange(m.Pressure, 700m, 759.9m);
            Assert.False(m.IsCompass);
            Assert.Equal(m.WindDirection, m.WindDirectionByNord);
            // At least two periodic records per module must have landed in both the raw and the
            // north-referenced history.
            Assert.True(manager.History[m.Id].GetMeasurementCount() >= 2);
            Assert.True(manager.HistoryByNord[m.Id].GetMeasurementCount() >= 2);
        });
        // On connect the manager asks for the protocol version (0x64), then the module list
        // (0x65), then starts periodic readings (0x66), whose argument is the period from
        // settings.
        Assert.Equal(new byte[] { 0x64, 0x65, 0x66 }, device.Commands().Select(c => c.Command));
        Assert.Equal(manager.MeteoAppSettings.MeteoPeriod, device.Commands()[2].Argument);
        await manager.DisconnectAsync();
    }

    [Fact]
    public async Task StartMeteoEvent_StopsThenRestartsWithNewPeriod_AndAcknowledgementIsRaised()
    {
        var device = new RecordingBluetoothManager();
        var manager = new MeteoManager(device);
        var responses = new List<byte>();
        manager.OnResponseCommand += responses.Add;

        manager.MeteoAppSettings.MeteoPeriod = 14;
        manager.StartMeteoEvent();

        await TestDevice.WaitFor(() => device.Commands().Count >= 2 ? "" : null);
        // The stop command (0x67) must come before the new start, which carries the period 14 set
        // above.
        Assert.Equal(new[] { ((byte)0x67, (byte)0), ((byte)0x66, (byte)14) }, device.Commands());
        // Only the 0x67 acknowledgement is reported; the start command raises no response here.
        Assert.Equal(new byte[] { 0x67 }, responses);
        await manager.DisconnectAsync();
    }

    [Fact]
    public void SleepAndWake_SendCommandsForTheModule()
    {
        var device = new RecordingBluetoothManager();
        var manager = new MeteoManager(device);

        manager.SleepSlave(0x16);
        manager.WakeSlave(0x16);

        // Each command's argument is the module id, 0x16, with sleep 0x6D before wake 0x6E in call
        // order.
        Assert.Equal(new[] { ((byte)0x6D, (byte)0x16), ((byte)0x6E, (byte)0x16) }, device.Commands());
    }

    [Fact]
    public void SettingsAndDevices_SurviveANewManager()
    {
        var first = new MeteoManager(new RecordingBluetoothManager());
        first.MeteoAppSettings.WindDirection = 1;
        first.MeteoAppSettings.VoiceInterval = 15000;
        first.SaveSettings();
        first.SaveDeviceList([
            new BluetoothDeviceInfo { Name = "A", Address = "00000000-0000-0000-0000-0000000000a1" },
            new BluetoothDeviceInfo { Name = "B", Address = "00000000-0000-0000-0000-0000000000b2" }]);
        // Saving a list replaces the stored one: [A, B] minus its first entry leaves only B.
        first.SaveDeviceList(first.GetDevicesList().Skip(1).ToList());

        var second = new MeteoManager(new RecordingBluetoothManager());

        Assert.Equal(1, second.MeteoAppSettings.WindDirection);
        Assert.Equal(15000, second.MeteoAppSettings.VoiceInterval);
        Assert.Equal(10, second.MeteoAppSettings.MeteoPeriod);
        var saved = Assert.Single(second.GetDevicesList());
        Assert.Equal(("B", "00000000-0000-0000-0000-0000000000b2"), (saved.Name, saved.Address));
        // The remaining device B is also what AppPreferencesService reports as the last device.
        Assert.Equal("B", new SeldeNex.Services.PartialMethods.AppPreferencesService().GetLastDevice().Name);

        // Storage outlives the managers, so the device list and settings are reset for the tests
        // that follow.
        second.SaveDeviceList([]);
        second.SaveSettings(new MeteoAppSettings());
    }

    [Fact]
    public async Task Voice_RepeatsEveryIntervalInTheChosenUnits_UntilCleared()
    {
        var manager = new MeteoManager(new RecordingBluetoothManager());
        var spoken = new List<string>();
        void Listen(string text) { lock (spoken) spoken.Add(text); }
        // Speech is reported through a static event; the handler is removed in finally so it
        // cannot catch other tests' speech.
        Microsoft.Maui.StandInTextToSpeech.Spoke += Listen;
        try
        {
            var meteo = new MeteoInfo { Id = 5, WindSpeed = 4.6m, WindDirection = 45 };
            manager.MeteoAppSettings.VoiceInterval = 100;
            manager.MeteoAppSettings.WindSpeedFormat = 1;
            manager.StartVoice(meteo);
            await TestDevice.WaitFor(() => { lock (spoken) return spoken.Count >= 3 ? "" : null; });
            manager.VoiceMeteo = null;
            // Waiting after VoiceMeteo is cleared lets a repeat already under way finish before
            // the list is emptied; the next 300 ms must then stay silent.
            await Task.Delay(300);
            lock (spoken)
            {
                // WindSpeedFormat 1 speaks the speed with one decimal, 4,6, and the direction in
                // degrees.
                Assert.Equal("Ветер 4,6 метров в секунду, направление 45 градусов", spoken[0]);
                spoken.Clear();
            }
            await Task.Delay(300);
            Assert.Empty(spoken);

            manager.MeteoAppSettings.WindSpeedFormat = 0;
            manager.MeteoAppSettings.WindDirection = 1;
            manager.StartVoice(meteo);
            var text = await TestDevice.WaitFor(() => { lock (spoken) return spoken.FirstOrDefault(); });
            manager.VoiceMeteo = null;
            // WindSpeedFormat 0 rounds 4.6 to 5, and WindDirection 1 turns 45 degrees into
            // goniometer divisions.
            Assert.Equal($"Ветер 5 метров в секунду, направление {45.AngleToGoniometerDivision()} делений угломера", text);
        }
        finally
        {
            Microsoft.Maui.StandInTextToSpeech.Spoke -= Listen;
        }
    }

    [Fact]
    public async Task AppManager_OverStandInConverter_HoldsItsValues_AndSleepsAndWakesModules()
    {
        var appManager = new AppManager(new ServiceCollection());
        var manager = appManager.MeteoManager;
        var responses = new List<byte>();
        manager.OnResponseCommand += b => { lock (responses) responses.Add(b); };
        BluetoothDeviceInfo? found = null;
        manager.OnDiscovered += d => found = d;

        manager.Connect();
        await manager.ConnectToDeviceAsync(await TestDevice.WaitFor(() => found));
        var module = await TestDevice.WaitFor(() => manager.Meteos.FirstOrDefault(m => m.Id == 3));

        // Expected values are the simulated converter's settings as MeteoManager reports them;
        // ProtocolVersion comes from its 0x64 reply.
        Assert.Equal(5, manager.ProtocolVersion);
        Assert.Equal(new byte[] { 3, 9 }, manager.Meteos.Select(m => m.Id));
        Assert.Equal((6m, 350, -12m, 1004.5m, (byte)71, 64), (module.WindSpeed, module.WindDirection, module.Temperature, module.Pressure, module.Humidity, module.Percentage));
        Assert.Equal(((ushort)20, (ushort)3, (ushort)4, (byte)2), (module.CompassAzimuth, module.CompassTilt, module.CompassPitch, module.CompassDecalibration));
        Assert.True(module.IsCompass);
        // Module 3 reports a compass with azimuth 20, and its north-referenced direction is
        // expected as 10 rather than the raw 350.
        Assert.Equal(10, module.WindDirectionByNord);
        Assert.True(module.IsEnabled);
        var asleep = manager.Meteos.Single(m => m.Id == 9);
        Assert.False(asleep.IsEnabled);
        Assert.False(asleep.IsCompass);

        manager.SleepSlave(3);
        await TestDevice.WaitFor(() => { lock (responses) return responses.Contains(0x6D) ? "" : null; });
        // The acknowledgement comes before the change: the simulated converter only flips the
        // module's mode byte, which reaches the manager in the next periodic record, so IsEnabled
        // is awaited separately.
        await TestDevice.WaitFor(() => module.IsEnabled ? null : "");
        manager.WakeSlave(3);
        await TestDevice.WaitFor(() => { lock (responses) return responses.Contains(0x6E) ? "" : null; });
        await TestDevice.WaitFor(() => module.IsEnabled ? "" : null);

        await manager.DisconnectAsync();
        appManager.Dispose();
    }
}
