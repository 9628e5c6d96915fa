// Stand-in for Tuya devices: each plays one device of standin.json on its own loopback address
// (TCP 6668, protocol 3.1), beacons to 127.0.0.1:6666, and answers on the cloud broker (2.1).
// With pairing, factory-new devices listen for the AP-mode packet (UDP 6669) and SmartLink
// packet lengths (UDP 30011), and join the account whose live token they receive.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TuyaSmart.Device;

namespace TuyaStandIn
{
    public class DeviceStandIns : IDisposable
    {
        private const string TcpVersion = "3.1";
        private const string MqttVersion = "2.1";
        private readonly CloudStandIn cloud;
        private readonly BrokerStandIn broker;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly List<IDisposable> sockets = new List<IDisposable>();
        private readonly Dictionary<string, List<NetworkStream>> connections = new Dictionary<string, List<NetworkStream>>();
        private readonly HashSet<string> usedTokens = new HashSet<string>();
        private long sequence;

        public DeviceStandIns(JObject data, CloudStandIn cloud, BrokerStandIn broker)
        {
            this.cloud = cloud;
            this.broker = broker;
        }

        public void Start(bool pairing)
        {
            broker.DeviceMessage += HandleBrokerMessage;
            foreach (var device in cloud.Devices)
            {
                connections[device.Id] = new List<NetworkStream>();
                var listener = new TcpListener(IPAddress.Parse((string)device.Info["ip"]), 6668);
                listener.Start();
                sockets.Add(listener.Server);
                Task.Run(() => Accept(device, listener));
                Task.Run(() => Beacon(device));
            }
            if (pairing)
            {
                Task.Run(() => ListenAccessPointMode());
                Task.Run(() => ListenSmartLink());
            }
        }

        public void Dispose()
        {
            cancellation.Cancel();
            lock (sockets)
                sockets.ForEach(socket => socket.Dispose());
        }

        private async Task Beacon(DeviceState device)
        {
            var ip = (string)device.Info["ip"];
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), 0)))
            {
                while (!cancellation.IsCancellationRequested)
                {
                    if (device.Owner != null)
                    {
                        var beacon = JsonConvert.SerializeObject(new { ip, gwId = device.Id, productKey = (string)device.Info["productId"], version = TcpVersion });
                        var frame = TuyaNetwork.ConstructBuffer(TuyaNetwork.CreateUnencryptedPayload(beacon), TuyaDeviceCommand.Udp);
                        // Beacons are sent only to loopback, unlike a real device, which
                        // broadcasts them on its local network.
                        await udp.SendAsync(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, 6666));
                    }
                    try
                    {
                        await Task.Delay(2000, cancellation.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }

        private async Task Accept(DeviceState device, TcpListener listener)
        {
            while (!cancellation.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(cancellation.Token);
                }
                catch (Exception)
                {
                    break;
                }
                lock (sockets)
                    sockets.Add(client);
                Task.Run(() => Serve(device, client));
            }
        }

        private async Task Serve(DeviceState device, TcpClient client)
        {
            var stream = client.GetStream();
            lock (connections)
                connections[device.Id].Add(stream);
            var processor = new TuyaDeviceDataProcessor(new TuyaDeviceMessageDataProcessorConfig());
            var buffer = new byte[4096];
            try
            {
                int count;
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, cancellation.Token)) > 0)
                {
                    foreach (var frame in processor.ProcessReceivedRawData(buffer, count))
                        HandleTcpFrame(device, stream, frame);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Device {0}: connection ended: {1}", device.Id, ex.Message);
            }
            lock (connections)
                connections[device.Id].Remove(stream);
            client.Dispose();
        }

        private void HandleTcpFrame(DeviceState device, NetworkStream stream, byte[] frame)
        {
            var (command, payload) = TuyaNetwork.DecodeDeviceData(frame);
            switch ((TuyaDeviceCommand)command)
            {
                case TuyaDeviceCommand.TcpStatus:
                    string status;
                    lock (device)
                        status = JsonConvert.SerializeObject(new { devId = device.Id, dps = device.Dps });
                    Reply(stream, TuyaNetwork.CreateUnencryptedPayload(status), TuyaDeviceCommand.TcpStatus);
                    break;
                case TuyaDeviceCommand.TcpCommand:
                    var message = JObject.Parse(TuyaNetwork.DecryptDeviceData(payload, (string)device.Info["localKey"], TcpVersion));
                    Reply(stream, new byte[0], TuyaDeviceCommand.TcpCommand);
                    Stamp(device, message);
                    if ((string)message["devId"] == device.Id)
                        Apply(device, (JObject)message["dps"]);
                    break;
            }
        }

        /// <summary>A device's answer carries a return code (0) before its payload.</summary>
        private static void Reply(NetworkStream stream, byte[] payload, TuyaDeviceCommand command)
        {
            var frame = TuyaNetwork.ConstructBuffer(new byte[4].Concat(payload).ToArray(), command);
            lock (stream)
                stream.Write(frame, 0, frame.Length);
        }

        private static void Stamp(DeviceState device, JObject message)
        {
            device.LastCommandTime = (long)message["t"];
            Console.WriteLine("Device {0}: command stamped {1:u}", device.Id, DateTimeOffset.FromUnixTimeSeconds(device.LastCommandTime));
        }

        /// <summary>Applies the data points the device has, and pushes the change on TCP and the broker.</summary>
        private void Apply(DeviceState device, JObject dps)
        {
            var changed = new JObject();
            lock (device)
            {
                foreach (var dp in dps.Properties().Where(dp => device.Dps.ContainsKey(dp.Name)))
                {
                    device.Dps[dp.Name] = dp.Value;
                    changed[dp.Name] = dp.Value;
                }
            }
            Console.WriteLine("Device {0}: set {1}", device.Id, changed.ToString(Formatting.None));
            var s = Interlocked.Increment(ref sequence);
            var stateChanged = JsonConvert.SerializeObject(new { devId = device.Id, dps = changed, s, t = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
            var payload = TuyaNetwork.CreateEncryptedPayload(stateChanged, (string)device.Info["localKey"], TcpVersion);
            List<NetworkStream> streams;
            lock (connections)
                streams = connections[device.Id].ToList();
            foreach (var stream in streams)
            {
                try
                {
                    Reply(stream, payload, TuyaDeviceCommand.TcpStateChanged);
                }
                catch (Exception)
                {
                    // the connection's reader removes it
                }
            }
            PublishStatus(device, changed, s);
        }

        private void PublishStatus(DeviceState device, JObject dps, long? s)
        {
            var status = new JObject
            {
                ["protocol"] = 4,
                ["t"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["data"] = new JObject { ["devId"] = device.Id, ["dps"] = dps }
            };
            if (s != null)
                status["s"] = s;
            broker.Publish(device.Id, TuyaNetwork.CreateEncryptedPayload(status.ToString(Formatting.None), (string)device.Info["localKey"], MqttVersion));
        }

        private void HandleBrokerMessage(string devId, byte[] payload)
        {
            var device = cloud.Devices.FirstOrDefault(d => d.Id == devId);
            if (device?.Owner == null)
                return;
            try
            {
                var message = JObject.Parse(TuyaNetwork.DecryptDeviceData(Encoding.UTF8.GetString(payload), (string)device.Info["localKey"], MqttVersion));
                switch ((int)message["protocol"])
                {
                    case 17:
                        lock (device)
                            PublishStatus(device, (JObject)device.Dps.DeepClone(), null);
                        break;
                    case 5:
                        Stamp(device, message);
                        Apply(device, (JObject)message["data"]["dps"]);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Device {0}: broker message ignored: {1}", devId, ex.Message);
            }
        }

        #region pairing
        /// <summary>The first factory-new device takes a whole, valid pairing message.</summary>
        private void Pair(string tokenText, string ssid, string how)
        {
            var device = cloud.Devices.FirstOrDefault(d => d.Owner == null);
            if (device == null || tokenText == null || tokenText.Length != 14 || !usedTokens.Add(tokenText))
                return;
            if (cloud.Register(tokenText.Substring(2, 8), tokenText.Substring(10, 4), device))
                Console.WriteLine("Device {0}: joined '{1}' by {2} and registered under token {3}", device.Id, ssid, how, tokenText.Substring(2, 8));
            else
                Console.WriteLine("Device {0}: token {1} refused by the cloud", device.Id, tokenText.Substring(2, 8));
        }

        private async Task ListenAccessPointMode()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 6669)))
            {
                lock (sockets)
                    sockets.Add(udp);
                while (!cancellation.IsCancellationRequested)
                {
                    try
                    {
                        var datagram = await udp.ReceiveAsync(cancellation.Token);
                        var (command, payload) = TuyaNetwork.DecodeDeviceData(datagram.Buffer);
                        if ((TuyaDeviceCommand)command != TuyaDeviceCommand.UdpRegisterWifi)
                            continue;
                        var message = JObject.Parse(payload);
                        Pair((string)message["token"], (string)message["ssid"], "AP mode");
                    }
                    catch (Exception ex) when (!cancellation.IsCancellationRequested)
                    {
                        Console.WriteLine("AP-mode packet ignored: " + ex.Message);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads SmartLink packet lengths: a header of four lengths tagged 0x10-0x40 (total length and
        /// its CRC-8), then blocks of six: CRC (0x80 flag), sequence (0x80 flag), four data bytes (0x100 flag).
        /// </summary>
        private async Task ListenSmartLink()
        {
            var lengths = new List<int>();
            var blocks = new Dictionary<int, byte[]>();
            var total = -1;
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 30011)))
            {
                lock (sockets)
                    sockets.Add(udp);
                while (!cancellation.IsCancellationRequested)
                {
                    int length;
                    try
                    {
                        length = (await udp.ReceiveAsync(cancellation.Token)).Buffer.Length;
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    lengths.Add(length);
                    if (lengths.Count > 6)
                        lengths.RemoveAt(0);
                    var n = lengths.Count;
                    if (n >= 4 && Enumerable.Range(0, 4).All(i => lengths[n - 4 + i] >> 4 == i + 1))
                    {
                        var header = (lengths[n - 4] & 0xF) << 4 | lengths[n - 3] & 0xF;
                        var headerCrc = (lengths[n - 2] & 0xF) << 4 | lengths[n - 1] & 0xF;
                        if (TuyaWifiRegistration.CalculateTuyaCrc8(new[] { (byte)header }, 1) == headerCrc && header != total)
                        {
                            total = header;
                            blocks.Clear();
                        }
                    }
                    if (n == 6 && lengths.Take(2).All(l => l >= 0x80 && l < 0x100) && lengths.Skip(2).All(l => l >= 0x100 && l < 0x200))
                    {
                        var block = new[] { (byte)(lengths[1] - 0x80), (byte)lengths[2], (byte)lengths[3], (byte)lengths[4], (byte)lengths[5] };
                        if (TuyaWifiRegistration.CalculateTuyaCrc8(block, 5) % 128 == (lengths[0] & 0x7F))
                            blocks[block[0]] = block.Skip(1).ToArray();
                    }
                    if (total > 0 && Enumerable.Range(0, (total + 3) / 4).All(blocks.ContainsKey))
                    {
                        var data = Enumerable.Range(0, (total + 3) / 4).SelectMany(i => blocks[i]).Take(total).ToArray();
                        try
                        {
                            var passwordLength = data[0];
                            var tokenLength = data[1 + passwordLength];
                            var token = Encoding.UTF8.GetString(data, 2 + passwordLength, tokenLength);
                            var ssid = Encoding.UTF8.GetString(data, 2 + passwordLength + tokenLength, total - 2 - passwordLength - tokenLength);
                            Pair(token, ssid, "SmartLink");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("SmartLink message ignored: " + ex.Message);
                        }
                        total = -1;
                        blocks.Clear();
                    }
                }
            }
        }
        #endregion
    }
}
