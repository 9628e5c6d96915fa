/*
 * Runs the local network side and the broker link for a TuyaDevices. It builds and checks Tuya
 * frames (prefix, sequence, command, length, payload, CRC-32, suffix) and encrypts payloads with
 * AES-128-ECB behind an MD5-based signature. It listens for UDP beacons to learn device addresses
 * or create devices, and keeps an MQTT connection once the client has a session. The constructor
 * starts two background loops, for beacons and for the broker, which stop when Dispose cancels
 * their shared token source. Broker messages go to the device named by the last topic segment, and
 * beacons to the device whose id matches gwId.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using Newtonsoft.Json;

namespace TuyaSmart.Device
{
    /// <summary>
    /// The local network (Tuya frames, UDP beacons) and the cloud broker link of a TuyaDevices.
    /// </summary>
    public class TuyaNetwork : IDisposable
    {
        /// <summary>
        /// Frame start and end markers; TuyaDeviceDataProcessor also scans for Prefix when it
        /// splits the TCP stream.
        /// </summary>
        internal const int Prefix = 0x000055AA;
        internal const int Suffix = 0x0000AA55;
        private const int BeaconPort = 6666;
        private static readonly TimeSpan heartBeatTime = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Static, so every instance draws from one counter; Interlocked.Increment keeps numbers
        /// distinct across threads, and the first frame gets 1.
        /// </summary>
        private static int sequenceNumber;

        private readonly TuyaDevices tuyaDevices;
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private readonly UdpClient udpClient;
        private readonly IMqttClient mqttClient;

        internal TuyaNetwork(TuyaDevices tuyaDevices)
        {
            this.tuyaDevices = tuyaDevices;
            // If the beacon port cannot be bound, for instance while another socket holds it,
            // discovery stays off and udpClient stays null, but the broker link below still
            // starts.
            try
            {
                udpClient = new UdpClient(new IPEndPoint(tuyaDevices.TuyaClient.ClientConfig.BeaconListenAddress, BeaconPort));
                Task.Run(() => ReceiveBeacons(cancellationTokenSource.Token));
            }
            catch (SocketException ex)
            {
                Console.WriteLine("UDP port {0} unavailable, no discovery: {1}", BeaconPort, ex.Message);
            }
            mqttClient = new MqttClientFactory().CreateMqttClient();
            mqttClient.ApplicationMessageReceivedAsync += HandleMqttMessage;
            // Only a drop of a live connection raises the event, so failed connect attempts stay
            // silent.
            mqttClient.DisconnectedAsync += e =>
            {
                if (e.ClientWasConnected)
                    InvokeConnectionChanged();
                return Task.CompletedTask;
            };
            Task.Run(() => MonitorMqtt(cancellationTokenSource.Token));
        }

        public bool MqttConnected => mqttClient.IsConnected;

        public void Dispose()
        {
            // Cancelling first means the loops treat the errors raised by the sockets disposed
            // next as a stop and exit, rather than logging them and looping.
            cancellationTokenSource.Cancel();
            udpClient?.Dispose();
            mqttClient.Dispose();
        }

        #region frames
        internal static byte[] ConstructBuffer(byte[] payload, TuyaDeviceCommand command)
        {
            // 16 header bytes + payload + 4 CRC + 4 suffix; e.g. a 10-byte payload gives a 34-byte
            // frame whose length field, written below, is 18.
            var frame = new byte[payload.Length + 24];
            WriteInt(frame, 0, Prefix);
            WriteInt(frame, 4, Interlocked.Increment(ref sequenceNumber));
            WriteInt(frame, 8, (int)command);
            WriteInt(frame, 12, payload.Length + 8);
            payload.CopyTo(frame, 16);
            // The CRC covers everything before it: the header and the payload.
            WriteInt(frame, payload.Length + 16, (int)Crc32(frame, payload.Length + 16));
            WriteInt(frame, payload.Length + 20, Suffix);
            return frame;
        }

        /// <summary>The command and payload text of a frame; a device's return code is skipped.</summary>
        internal static (int, string) DecodeDeviceData(byte[] frame)
        {
            // The checks run in order, so a short or foreign frame fails before its length bytes
            // are trusted, and the CRC is checked last over header and payload.
            if (frame.Length < 24 || ReadInt(frame, 0) != Prefix)
                throw new ProtocolViolationException("Bad frame prefix");
            if (ReadInt(frame, 12) != frame.Length - 16)
                throw new ProtocolViolationException("Bad frame length");
            if (ReadInt(frame, frame.Length - 4) != Suffix)
                throw new ProtocolViolationException("Bad frame suffix");
            if ((uint)ReadInt(frame, frame.Length - 8) != Crc32(frame, frame.Length - 8))
                throw new ProtocolViolationException("Bad frame CRC");
            var start = 16;
            // A payload never starts with a zero byte, a return code does.
            if (frame.Length - 8 - start >= 4 && frame[start] == 0)
                start += 4;
            // The command comes from the header; the text runs from start to just before the CRC,
            // e.g. 10 bytes of a 34-byte frame, or 6 when a return code is skipped.
            return (ReadInt(frame, 8), Encoding.UTF8.GetString(frame, start, frame.Length - 8 - start));
        }

        internal static byte[] CreateUnencryptedPayload(string json)
        {
            return Encoding.UTF8.GetBytes(json);
        }

        /// <summary>version + 16 hex characters of the MD5 signature + base64 of AES-128-ECB with the local key.</summary>
        internal static byte[] CreateEncryptedPayload(string json, string localKey, string version)
        {
            using (var aes = Aes.Create())
            {
                // The UTF-8 bytes of the local key are the AES key, so a 16-character ASCII key
                // gives AES-128; a byte length Aes does not accept throws here.
                aes.Key = Encoding.UTF8.GetBytes(localKey);
                var data = Convert.ToBase64String(aes.EncryptEcb(Encoding.UTF8.GetBytes(json), PaddingMode.PKCS7));
                // Layout: version text, then the 16-character signature, then the base64
                // ciphertext, the order DecryptDeviceData splits by.
                return Encoding.UTF8.GetBytes(version + Signature(data, localKey, version) + data);
            }
        }

        internal static string DecryptDeviceData(string payload, string localKey, string version)
        {
            // The payload must at least hold the version and 16 signature characters, e.g. 19
            // characters for version "3.1".
            if (payload == null || payload.Length < version.Length + 16 || !payload.StartsWith(version, StringComparison.Ordinal))
                throw new ProtocolViolationException("Not an encrypted payload of version " + version);
            var data = payload.Substring(version.Length + 16);
            // The signature is compared before decrypting, so a payload made with another key or
            // version is rejected without touching AES.
            if (payload.Substring(version.Length, 16) != Signature(data, localKey, version))
                throw new ProtocolViolationException("Bad payload signature");
            try
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = Encoding.UTF8.GetBytes(localKey);
                    return Encoding.UTF8.GetString(aes.DecryptEcb(Convert.FromBase64String(data), PaddingMode.PKCS7));
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                // Base64 and padding errors are rethrown as ProtocolViolationException, so callers
                // deal with one exception type for every bad payload.
                throw new ProtocolViolationException("Bad encrypted payload: " + ex.Message);
            }
        }

        /// <summary>Hex characters 8 to 23 of MD5("data=" + data + "||lpv=3.1||" + local key); the broker's 2.1 has "||pv=2.1||".</summary>
        private static string Signature(string data, string localKey, string version)
        {
            // ToHexString gives 32 upper-case hex characters; characters 8 to 23 are kept and
            // lower-cased, e.g. over "data=X||lpv=3.1||key".
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("data=" + data + (version == "2.1" ? "||pv=" : "||lpv=") + version + "||" + localKey)))
                .Substring(8, 16).ToLowerInvariant();
        }

        private static uint Crc32(byte[] data, int length)
        {
            // The reflected CRC-32 with polynomial 0xEDB88320, all-ones start and final inversion,
            // the same checksum as zlib's crc32.
            var crc = 0xFFFFFFFFu;
            for (var i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return ~crc;
        }

        private static int ReadInt(byte[] data, int offset)
        {
            // Big-endian, the inverse of WriteInt.
            return data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
        }

        private static void WriteInt(byte[] data, int offset, int value)
        {
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)(value >> 16);
            data[offset + 2] = (byte)(value >> 8);
            data[offset + 3] = (byte)value;
        }
        #endregion

        #region beacons
        private async Task ReceiveBeacons(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var datagram = await udpClient.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                    await HandleBeacon(datagram.Buffer).ConfigureAwait(false);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // While running, a bad datagram is logged and the loop keeps listening; after
                    // cancellation the next clause ends it.
                    Console.WriteLine("Beacon ignored: " + ex.Message);
                }
                catch (Exception)
                {
                    break;
                }
            }
        }

        private async Task HandleBeacon(byte[] datagram)
        {
            // DecodeDeviceData throws on a malformed frame; ReceiveBeacons catches and logs it.
            // The payload is read as plain JSON, and one lacking gwId or ip is ignored.
            var (_, payload) = DecodeDeviceData(datagram);
            var beacon = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
            if (!beacon.ContainsKey("gwId") || !beacon.ContainsKey("ip"))
                return;
            var ipAddress = beacon["ip"].ToString();
            var device = tuyaDevices.GetDeviceById(beacon["gwId"].ToString());
            if (device != null)
            {
                // A locked address is kept even when a beacon reports another.
                if (!device.IpLocked)
                    device.IpAddress = ipAddress;
            }
            else if (tuyaDevices.AutoCreateDevices)
            {
                // An unknown id only creates a device when AutoCreateDevices is set; otherwise the
                // beacon is dropped.
                await tuyaDevices.CreateDeviceFromBeacon(beacon, ipAddress).ConfigureAwait(false);
            }
        }
        #endregion

        #region broker
        internal async Task<bool> MqttSend(string devId, byte[] data)
        {
            // Returns false without trying while disconnected, and also on any publish error, so
            // callers get a plain yes or no.
            if (!mqttClient.IsConnected)
                return false;
            try
            {
                var message = new MqttApplicationMessageBuilder().WithTopic("smart/mb/out/" + devId).WithPayload(data).Build();
                var result = await mqttClient.PublishAsync(message, cancellationTokenSource.Token).ConfigureAwait(false);
                return result.IsSuccess;
            }
            catch (Exception ex)
            {
                Console.WriteLine("MQTT send failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Connects once the client has logged in, reconnects after a drop, and asks devices with no TCP link for their status.</summary>
        private async Task MonitorMqtt(CancellationToken cancellationToken)
        {
            // MinValue makes the first pass after connecting send heartbeats at once.
            var lastHeartbeat = DateTime.MinValue;
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var tuyaClient = tuyaDevices.TuyaClient;
                    // Connecting waits for a session, i.e. a logged-in client; since this check
                    // runs every second, it also reconnects after a drop.
                    if (!mqttClient.IsConnected && tuyaClient?.Session != null)
                    {
                        await ConnectMqtt(tuyaClient, cancellationToken).ConfigureAwait(false);
                        // Reset so heartbeats go out straight after each reconnect.
                        lastHeartbeat = DateTime.MinValue;
                    }
                    if (mqttClient.IsConnected && DateTime.UtcNow - lastHeartbeat >= heartBeatTime)
                    {
                        lastHeartbeat = DateTime.UtcNow;
                        foreach (var device in tuyaDevices.GetDevices())
                        {
                            // Only devices without a TCP link are polled through the broker, at
                            // most once per heartBeatTime.
                            if (!device.IsTcpOnline)
                                await device.SendMqttHeartbeat().ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    Console.WriteLine("MQTT: " + ex.Message);
                }
                try
                {
                    // A one-second tick; cancellation during the wait ends the loop.
                    await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task ConnectMqtt(TuyaClient tuyaClient, CancellationToken cancellationToken)
        {
            var endpoint = new Uri(tuyaClient.MqttEndpointUri);
            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(endpoint.Host, endpoint.Port)
                .WithClientId(tuyaClient.PartnerIdentity + "_" + tuyaClient.Uid + "_" + Guid.NewGuid().ToString("N"))
                .WithCredentials(tuyaClient.Uid, tuyaClient.Session)
                .Build();
            await mqttClient.ConnectAsync(options, cancellationToken).ConfigureAwait(false);
            // The single-level wildcard receives each device's "smart/mb/in/<id>" topic.
            await mqttClient.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter("smart/mb/in/+").Build(), cancellationToken).ConfigureAwait(false);
            Console.WriteLine("MQTT connected to {0}", endpoint);
            // Every device gets a connection-changed event once the link is up.
            InvokeConnectionChanged();
        }

        private Task HandleMqttMessage(MqttApplicationMessageReceivedEventArgs e)
        {
            var topic = e.ApplicationMessage.Topic;
            try
            {
                // The text after the last '/' is the device id, e.g.
                // "smart/mb/in/bulb0000000000000001"; an unknown id is skipped, and an exception
                // only gets this message logged and dropped.
                tuyaDevices.GetDeviceById(topic.Substring(topic.LastIndexOf('/') + 1))?.HandleMqttData(e.ApplicationMessage.Payload.ToArray());
            }
            catch (Exception ex)
            {
                Console.WriteLine("MQTT message on {0} ignored: {1}", topic, ex.Message);
            }
            return Task.CompletedTask;
        }

        private void InvokeConnectionChanged()
        {
            foreach (var device in tuyaDevices.GetDevices())
                tuyaDevices.InvokeConnectionChanged(device);
        }
        #endregion
    }
}
