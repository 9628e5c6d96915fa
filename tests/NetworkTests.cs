using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using TuyaSmart.Device;
using Xunit;

namespace TuyaSmart.Tests
{
    [Collection("StandIn")]
    public class NetworkTests
    {
        private const string Plug = "plug0000000000000001";
        private const string Bulb = "bulb0000000000000001";

        private static async Task<TuyaDevices> LoggedInDevices(string mqttEndpoint = "mqtt://127.0.0.1:1883")
        {
            var client = StandInFixture.NewClient(mqttEndpoint: mqttEndpoint);
            await client.UserLogin();
            return new TuyaDevices(client);
        }

        [Fact]
        public async Task A_device_found_by_its_beacon_connects_reads_its_status_and_takes_a_command()
        {
            // No broker: everything goes over TCP.
            using var devices = await LoggedInDevices("mqtt://127.0.0.1:1884");
            // Taken before anything connects, so a status time later than this shows that a fresh
            // status arrived.
            var start = DateTime.UtcNow;
            var connected = new List<string>();
            var changes = new List<Tuple<int, object, object>>();
            // Events may be raised from network threads, so each list is locked while it is added
            // to.
            devices.DeviceConnectionChangedEvent += (s, isConnected) => { lock (connected) connected.Add(((TuyaDevice)s).Id); };
            devices.DeviceChangedEvent += (s, list) => { lock (changes) changes.AddRange(list); };

            // While the plug is in another account, its beacons make nothing; once it is back, the next one does.
            fixtureDevice(Plug).Owner = "other@example.com";
            try
            {
                // Auto-creation is turned on while the plug still belongs to the other account, so
                // any device created during the wait would have come from a beacon that should
                // have been ignored.
                devices.AutoCreateDevices = true;
                // About two beacon rounds, the same wait used in the test below.
                await Task.Delay(4500);
                Assert.Null(devices.GetDeviceById(Plug));
            }
            finally
            {
                // Restoring the owner in finally keeps the plug in the usual account for later
                // tests, even if the assertion above fails.
                fixtureDevice(Plug).Owner = "user@example.com";
            }
            Assert.True(await StandInFixture.Until(() => devices.GetDeviceById(Plug)?.IsTcpOnline == true));
            var plug = devices.GetDeviceById(Plug);
            // The plug's own loopback address, reached over TCP.
            Assert.Equal("127.0.0.2", plug.IpAddress);
            Assert.True(await StandInFixture.Until(() => plug.LastStatusUpdateTime > start));
            Assert.Contains(Plug, connected);
            Assert.Contains(changes, c => c.Item1 == 1);

            // Asking for the opposite of the current value makes sure the command is a real
            // change.
            var wanted = !(bool)plug.TuyaDeviceDataPoints[1].Value;
            plug.TuyaDeviceDataPoints[1].ValueToSend = wanted;
            // Sent from a machine that is not on UTC, the command still carries the epoch time.
            Assert.Equal((true, 1), await StandInFixture.InTimeZone("Asia/Tokyo", () => plug.ApplyDataPoints(TuyaDeviceApplyDataPointsEnum.Changed)));
            Assert.True(await StandInFixture.Until(() => Equals(plug.TuyaDeviceDataPoints[1].Value, wanted), 5));
            Assert.Equal(wanted, (bool)fixtureDevice(Plug).Dps["1"]);
            // The command time must be within a minute of the current Unix time. A local Tokyo
            // time sent as the epoch would be 9 hours, or 32400 seconds, out.
            Assert.InRange(fixtureDevice(Plug).LastCommandTime - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), -60, 60);

            // Gone from the cloud list, but its status is fresh: it stays.
            Assert.True((await devices.SyncDevices("{\"devices\": []}")).success);
            // The same object is kept, not just a device with the same id.
            Assert.Same(plug, devices.GetDeviceById(Plug));
        }

        [Fact]
        public async Task A_beacon_for_an_unknown_device_creates_nothing_without_AutoCreateDevices()
        {
            using var devices = await LoggedInDevices();
            await Task.Delay(4500); // two beacon rounds
            // AutoCreateDevices is off by default, so beacons alone add nothing.
            Assert.Equal(0, devices.GetDeviceCount());
        }

        [Fact]
        public async Task A_MqttOnly_device_is_read_and_switched_through_the_broker()
        {
            using var devices = await LoggedInDevices();
            // The cloud list, with a bright_value that the device does not have.
            var deviceList = Newtonsoft.Json.Linq.JObject.Parse((await devices.TuyaClient.GetDeviceList()).GetRawJson());
            // Point 22 is set to 7 in the raw list, so the broker's status answer shows up as a
            // change for 22.
            deviceList["devices"].Single(d => (string)d["devId"] == Bulb)["dps"]["22"] = 7;
            var changes = new List<Tuple<int, object, object>>();
            devices.DeviceChangedEvent += (s, list) => { lock (changes) changes.AddRange(list); };
            await devices.SyncDevices(deviceList.ToString());
            var bulb = devices.GetDeviceById(Bulb);
            // Switched on only after the sync, once the device exists.
            bulb.MqttOnly = true;

            // The heartbeat asks for the status; the broker's answer corrects bright_value.
            Assert.True(await StandInFixture.Until(() => changes.Any(c => c.Item1 == 22)));
            Assert.True(bulb.IsMqttOnline);
            // The device is online over MQTT only, never over TCP.
            Assert.False(bulb.IsTcpOnline);

            var wanted = !(bool)bulb.TuyaDeviceDataPoints[20].Value;
            bulb.TuyaDeviceDataPoints[20].ValueToSend = wanted;
            // The same one-point command, this time carried through the broker.
            Assert.Equal((true, 1), await StandInFixture.InTimeZone("Asia/Tokyo", () => bulb.ApplyDataPoints(TuyaDeviceApplyDataPointsEnum.Changed)));
            Assert.True(await StandInFixture.Until(() => Equals(bulb.TuyaDeviceDataPoints[20].Value, wanted), 5));
            Assert.Equal(wanted, (bool)fixtureDevice(Bulb).Dps["20"]);
            Assert.InRange(fixtureDevice(Bulb).LastCommandTime - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), -60, 60);
        }

        [Fact]
        public async Task With_the_broker_down_nothing_goes_through_it()
        {
            using var devices = await LoggedInDevices("mqtt://127.0.0.1:1884");
            await devices.SyncDevices();
            var bulb = devices.GetDeviceById(Bulb);
            bulb.MqttOnly = true;
            // Gives the client time to try the missing broker.
            await Task.Delay(1500);
            Assert.False(devices.TuyaNetwork.MqttConnected);
            Assert.False(bulb.IsMqttOnline);
            // MqttSend reports failure with false rather than throwing.
            Assert.False(await devices.TuyaNetwork.MqttSend(Bulb, new byte[] { 1 }));
            // With the broker down and the device MQTT-only, nothing is sent: the result is false
            // with a count of 0.
            Assert.Equal((false, 0), await bulb.ApplyDataPoints(TuyaDeviceApplyDataPointsEnum.All));
        }

        private TuyaStandIn.DeviceState fixtureDevice(string id) => standIn.Cloud.Devices.Single(d => d.Id == id);

        private readonly TuyaStandIn.StandIn standIn;

        public NetworkTests(StandInFixture fixture)
        {
            standIn = fixture.StandIn;
        }
    }

    public class FrameTests
    {
        [Fact]
        public void Frames_round_trip_and_a_damaged_frame_is_refused()
        {
            // Known answers of the protocol, for the local key 0123456789abcdef.
            const string json = "{\"devId\":\"plug0000000000000001\",\"dps\":{\"1\":true},\"t\":\"1700000000\"}";
            const string data = "JytwhWLXzBsCQLUJVPVHzsWCBkNQYZLA1n2Wd/LIFIxB+473CnCie5On50/+dUJj+WRcJbb6ipv75B5N1NHzMA7+pIoAkdqllaOngP4TvQ4=";
            // Known output for version 3.1: the prefix starts with the version string, followed by
            // the encrypted body.
            Assert.Equal("3.10cd091c5bb6e8b63" + data, Encoding.UTF8.GetString(TuyaNetwork.CreateEncryptedPayload(json, "0123456789abcdef", "3.1")));
            // Version 2.1 gives the same body; only the prefix before it differs.
            Assert.Equal("2.15374d26a88c305e5" + data, Encoding.UTF8.GetString(TuyaNetwork.CreateEncryptedPayload(json, "0123456789abcdef", "2.1")));
            var frame = Convert.FromHexString("000055aa000000010000000700000087332e31306364303931633562623665386236334a79747768574c587a427343514c554a565056487a735743426b4e51595a4c41316e3257642f4c49464978422b343733436e436965354f6e35302f2b64554a6a2b5752634a626236697076373542354e314e487a4d41372b70496f416b64716c6c614f6e675034547651343d254b6f570000aa55");
            // Decoding the whole frame gives the command number and the text payload, which
            // decrypts back to the json above.
            var (command, payload) = TuyaNetwork.DecodeDeviceData(frame);
            Assert.Equal((int)TuyaDeviceCommand.TcpCommand, command);
            Assert.Equal(json, TuyaNetwork.DecryptDeviceData(payload, "0123456789abcdef", "3.1"));

            // A device's reply carries a return code before the payload.
            var reply = TuyaNetwork.ConstructBuffer(new byte[4].Concat(Encoding.UTF8.GetBytes("{}")).ToArray(), TuyaDeviceCommand.TcpCommand);
            // DecodeDeviceData drops that return code, leaving only "{}".
            Assert.Equal("{}", TuyaNetwork.DecodeDeviceData(reply).Item2);

            // Flips the lowest bit of the first byte, byte 13, the sixth byte from the end and the
            // last byte; each damaged copy must be refused.
            foreach (var position in new[] { 0, 13, frame.Length - 6, frame.Length - 1 })
            {
                var damaged = (byte[])frame.Clone();
                damaged[position] ^= 0x01;
                Assert.Throws<ProtocolViolationException>(() => TuyaNetwork.DecodeDeviceData(damaged));
            }
        }

        [Fact]
        public void Encrypted_payloads_round_trip_only_with_the_same_key_and_version()
        {
            var payload = Encoding.UTF8.GetString(TuyaNetwork.CreateEncryptedPayload("{\"dps\":{\"1\":true}}", "0123456789abcdef", "3.1"));
            Assert.StartsWith("3.1", payload);
            Assert.Equal("{\"dps\":{\"1\":true}}", TuyaNetwork.DecryptDeviceData(payload, "0123456789abcdef", "3.1"));
            // A wrong key throws ProtocolViolationException rather than returning garbage text.
            Assert.Throws<ProtocolViolationException>(() => TuyaNetwork.DecryptDeviceData(payload, "fedcba9876543210", "3.1"));
            // So does the right key with the wrong version.
            Assert.Throws<ProtocolViolationException>(() => TuyaNetwork.DecryptDeviceData(payload, "0123456789abcdef", "2.1"));
        }

        [Fact]
        public void The_data_processor_cuts_the_stream_into_whole_frames()
        {
            var first = TuyaNetwork.ConstructBuffer(Encoding.UTF8.GetBytes("{\"a\":1}"), TuyaDeviceCommand.TcpStatus);
            var second = TuyaNetwork.ConstructBuffer(Encoding.UTF8.GetBytes("{\"b\":2}"), TuyaDeviceCommand.TcpStateChanged);
            // Two junk bytes come before the two frames, so the processor must skip bytes until a
            // frame starts.
            var stream = new byte[] { 9, 9 }.Concat(first).Concat(second).ToArray();
            var processor = new TuyaDeviceDataProcessor(new TuyaDeviceMessageDataProcessorConfig());

            // The first call gets first.Length + 10 bytes: the 2 junk bytes, the whole first frame
            // and 8 bytes of the second. Only the first frame comes out.
            var frames = processor.ProcessReceivedRawData(stream, first.Length + 10).ToList();
            Assert.Equal(new[] { first }, frames);
            // The remaining second.Length - 8 bytes complete the second frame, which shows the
            // processor keeps part of a frame between calls.
            frames = processor.ProcessReceivedRawData(stream.Skip(first.Length + 10).ToArray(), stream.Length - first.Length - 10).ToList();
            Assert.Equal(new[] { second }, frames);
        }
    }
}
