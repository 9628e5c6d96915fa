/*
 * Represents one Tuya device that can be reached over a local TCP connection and over the
 * account's MQTT channel, keeps its data-point state in step with the device, and sends commands
 * over whichever path works. Setting IpAddress or MqttOnly runs CheckMonitoring, which builds a
 * TCP client service and starts MonitorDevice; the client reports back through the
 * IClientEventHandler methods, which reconnect after failures and pass received frames on. Status
 * from both TCP and MQTT ends in HandleStatus, which checks the device id and sequence number
 * before applying updates and raising DeviceChanged. Commands go over TCP once the link is
 * verified, or else over MQTT.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Layer4Stack.DataProcessors;
using Layer4Stack.Handlers.Interfaces;
using Layer4Stack.Models;
using Layer4Stack.Services.Interfaces;
using TuyaSmart.Util;

namespace TuyaSmart.Device
{
    [Serializable]
    public class TuyaDevice : IClientEventHandler, IDisposable
    {
        /// <summary>
        /// Runs the cleanup lambda from the parameterless constructor, which cancels the monitoring
        /// token so that MonitorDevice ends and disconnects.
        /// </summary>
        [NonSerialized]
        protected readonly DisposeService<TuyaDevice> DisposeService;

        private string ipAddress;

        /// <summary>
        /// The current TCP link: the client service, the token source that cancels its monitor
        /// loop, Verified (set only when a status with this device's id arrives) and TryCount
        /// (consecutive failed connects, reset on connect or disconnect). Because this is a field,
        /// assignments such as tcpClient.Verified change it in place.
        /// </summary>
        [NonSerialized]
        internal (TuyaDeviceTcpClientService Client, CancellationTokenSource TokenSource, bool Verified, long TryCount) tcpClient;

        [NonSerialized]
        private TuyaDevices tuyaDevices;
        private bool isMqttOnline;
        private bool mqttOnly;

        internal TuyaDevices TuyaDevices { get => tuyaDevices; set => tuyaDevices = value; }

        public string AccountId => TuyaDevices == null ? string.Empty : TuyaDevices.TuyaClient.AccountId;

        public string IpAddress
        {
            get => ipAddress;
            // The setter locks on this instance. It passes the previous address so that
            // CheckMonitoring can tell whether the TCP client needs rebuilding.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                var oldIpAddress = ipAddress;
                ipAddress = value;
                CheckMonitoring(oldIpAddress);
            }
        }

        /// <summary>
        /// When true, repeated connection failures or a foreign device id never clear IpAddress.
        /// </summary>
        public bool IpLocked { get; set; }

        public string Id { get; private set; }

        public string Name { get; private set; }

        public string ProductId { get; protected set; }

        public string LocalKey { get; internal set; }

        public DateTime LastStatusUpdateTime { get; private set; }

        public List<Dictionary<string, object>> Schema { get; private set; }

        public DateTime LastLocalDataReceivedTime { get; private set; }

        public DateTime LastMqttDataReceivedTime { get; private set; }

        public DateTime LastDataReceivedTime
        {
            // The later of the TCP and MQTT receive times. DelaySendUntilReceipt compares it with
            // LastDataSendTime.
            get => LastLocalDataReceivedTime > LastMqttDataReceivedTime ? LastLocalDataReceivedTime : LastMqttDataReceivedTime;
        }

        public DateTime LastDataSendTime { get; private set; }

        public bool IsMqttOnline
        {
            // A device counts as online over MQTT only while the shared MQTT connection is up and
            // the per-device flag is also set.
            get => TuyaDevices.TuyaNetwork.MqttConnected && isMqttOnline;
            internal set
            {
                // ConnectionChanged is raised only when the flag actually flips, so repeated
                // identical assignments raise no event.
                var invoke = isMqttOnline != value;
                isMqttOnline = value;
                if (invoke && TuyaDevices != null)
                    TuyaDevices.InvokeConnectionChanged(this);
            }
        }

        /// <summary>
        /// Connected alone is not enough: local data must also have arrived in the last 30 seconds.
        /// The heartbeat loop normally keeps this fresh every 10 seconds.
        /// </summary>
        public bool IsTcpOnline => tcpClient.Client != null && tcpClient.Client.Connected && Math.Abs((DateTime.UtcNow - LastLocalDataReceivedTime).TotalSeconds) < 30D;

        public bool IsConnected => IsTcpOnline || IsMqttOnline;

        public TuaDeviceDataPoints TuyaDeviceDataPoints { get; private set; }

        public bool MqttOnly
        {
            get => mqttOnly;
            // Setting the value calls CheckMonitoring with a null old address. When MqttOnly is
            // true this tears down TCP; when it is false it starts a client if none is running.
            set
            {
                mqttOnly = value;
                CheckMonitoring(null);
            }
        }

        public int UdpSmartLinkConfigurationPort { get; private set; } = 4560;

        public int UdpWifiConfigurationPort { get; private set; } = 6669;

        /// <summary>
        /// Port used to build the TCP client configuration in CheckMonitoring, and compared against
        /// that configuration to decide whether an existing client can be kept.
        /// </summary>
        public int TcpCommandPort { get; private set; } = 6668;

        /// <summary>
        /// Interval of the monitor loop. Twice this value (20 seconds by default) is how long local
        /// silence may last before the connection is reset.
        /// </summary>
        protected TimeSpan heartBeatTime = TimeSpan.FromSeconds(10);

        protected TimeSpan reconnectionDelay = TimeSpan.FromSeconds(2);

        public string Version { get; protected set; } = "3.1";

        /// <summary>
        /// Starts at the minimum value so that the first "s" value HandleStatus sees is always
        /// larger and gets accepted.
        /// </summary>
        public long SequenceNumber { get; private set; } = long.MinValue;

        protected TuyaDevice()
        {
            // On dispose, cancelling the token stops the monitor loop and any pending reconnect
            // delay. Clearing Verified keeps SendCommand off TCP from then on.
            DisposeService = new DisposeService<TuyaDevice>(this, ps =>
            {
                if (tcpClient.Client != null)
                {
                    tcpClient.TokenSource.Cancel();
                    tcpClient.Verified = false;
                }
            }, null);

            TuyaDeviceDataPoints = new TuaDeviceDataPoints();

            mqttOnly = false;
        }

        protected TuyaDevice(TuyaDevices tuyaDevices, string Id)
            : this()
        {
            this.Id = Id;
            this.TuyaDevices = tuyaDevices;
        }

        internal TuyaDevice(TuyaDevices tuyaDevices, Dictionary<string, dynamic> productInfo, Dictionary<string, dynamic> deviceInfo, string version, string ipAddress)
            : this()
        {
            TuyaDevices = tuyaDevices;
            Id = deviceInfo["devId"];
            Name = (deviceInfo.ContainsKey("name") ? deviceInfo["name"].ToString().Trim() : string.Empty);
            ProductId = deviceInfo["productId"];
            LocalKey = deviceInfo["localKey"];
            Version = version;
            // Schema is set only when the product info carries schemaInfo.schema; otherwise it
            // stays null.
            if (productInfo.ContainsKey("schemaInfo") && productInfo["schemaInfo"].ContainsKey("schema"))
                Schema = productInfo["schemaInfo"]["schema"];
            TuyaDeviceDataPoint.ProcessSchema(productInfo["schemaInfo"], TuyaDeviceDataPoints);
            // Seeds the data points from the "dps" values the cloud reported, before any local
            // connection exists.
            ProcessInitialUpdates(deviceInfo);

            // Assigned last and through the setter, so the TCP client starts only after the local
            // key and version it decrypts with are in place.
            IpAddress = ipAddress;
        }

        internal TuyaDevice(TuyaDevices tuyaDevices, Dictionary<string, object> deviceInfo)
            : this()
        {
            TuyaDevices = tuyaDevices;
            Id = deviceInfo["devId"].ToString();
            Name = (deviceInfo.ContainsKey("name") ? deviceInfo["name"].ToString().Trim() : string.Empty);
            ProductId = deviceInfo["productId"].ToString();
            LocalKey = deviceInfo["localKey"].ToString();
            // Here the schema is optional: without it no data points are defined. No IP is set, so
            // monitoring waits for a later IpAddress assignment.
            if (deviceInfo.ContainsKey("schemaInfo") && deviceInfo["schemaInfo"] is Dictionary<string, object> schemaInfo && schemaInfo.ContainsKey("schema"))
            {
                Schema = (List<Dictionary<string, object>>)schemaInfo["schema"];
                TuyaDeviceDataPoint.ProcessSchema(schemaInfo, TuyaDeviceDataPoints);
            }
            ProcessInitialUpdates(deviceInfo);
        }

        private void ProcessInitialUpdates(Dictionary<string, dynamic> deviceInfo)
        {
            if (deviceInfo.ContainsKey("dps"))
            {
                // ProcessUpdates returns null when there is nothing to report, and then no
                // DeviceChanged event is raised.
                var keyValuePairs = TuyaDeviceDataPoints.ProcessUpdates(this, deviceInfo["dps"]);
                if (keyValuePairs == null)
                    return;

                TuyaDevices?.InvokeDeviceChanged(this, keyValuePairs);
            }
        }

        public void Dispose()
        {
            DisposeService?.Dispose(true);
        }

        public override bool Equals(object obj)
        {
            if (obj is TuyaDevice device)
                return Equals(device);
            // Any non-device object is compared against the Id string, so a device equals a string
            // holding its own id.
            return Id.Equals(obj);
        }

        public bool Equals(TuyaDevice obj)
        {
            return obj != null && Id.Equals(obj.Id);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Returns whether the send succeeded and how many data points changed. The result is
        /// (false, 0) when offline and (true, 0) when nothing differs.
        /// </summary>
        public async Task<(bool, int)> ApplyDataPoints(TuyaDeviceApplyDataPointsEnum whichDataPoints)
        {
            if (!IsConnected)
                return (false, 0);

            var differences = TuyaDeviceDataPoints.GetChanges(this, whichDataPoints);
            if (differences == null)
                return (IsConnected, 0);

            var changesList = new Dictionary<string, object>();
            foreach (var pair in differences)
                changesList.Add(pair.Item1.ToString(), pair.Item3);

            var result = await SendCommand(changesList).ConfigureAwait(false);

            // DeviceChanged is raised with the differences whether or not the send succeeded.
            TuyaDevices?.InvokeDeviceChanged(this, differences);
            return (result, differences.Count);
        }

        internal void CheckMonitoring()
        {
            CheckMonitoring(null);
        }

        private void CheckMonitoring(string oldIpAddress)
        {
            // MQTT-only mode always cancels and drops any TCP client, whatever the address.
            if (MqttOnly)
            {
                if (tcpClient.Client != null)
                {
                    tcpClient.TokenSource.Cancel();
                    tcpClient.Client = null;
                }

                return;
            }

            // An unchanged address needs no work. Calls from CheckMonitoring() pass null, so they
            // only return here while the address is also null.
            if (IpAddress == oldIpAddress)
                return;

            if (IpAddress == null)
            {
                if (tcpClient.Client != null)
                {
                    tcpClient.TokenSource.Cancel();
                    tcpClient.Client = null;
                }
            }

            if (IpAddress != null)
            {
                if (tcpClient.Client != null)
                {
                    // Only the address-less recheck calls (old address null) may keep a running
                    // client, and only when it already targets the same address and port; an
                    // actual address change always rebuilds it.
                    if (oldIpAddress == null
                        && tcpClient.Client.Config.IpAddress == IpAddress
                        && tcpClient.Client.Config.Port == TcpCommandPort)
                        return;

                    tcpClient.TokenSource.Cancel();
                    tcpClient.Client = null;
                }

                Console.WriteLine("Device {0} IP: {1} monitoring start", Id, IpAddress);
                // Each client gets its own token source, so cancelling an old client never affects
                // its replacement.
                var tokenSource = new CancellationTokenSource();
                var clientConfig = new TuyaDeviceClientConfig(IpAddress, TcpCommandPort, tokenSource.Token);
                tcpClient = (
                    new TuyaDeviceTcpClientService(new DataProcessorProvider<TuyaDeviceDataProcessor, TuyaDeviceMessageDataProcessorConfig>(new TuyaDeviceMessageDataProcessorConfig()), this, clientConfig, tokenSource.Token)
                    , tokenSource
                    , false
                    , 0);

                // The monitor runs on the thread pool; if the token is already cancelled before it
                // starts, it never runs.
                Task.Factory.StartNew(() => MonitorDevice(tcpClient.Client, tokenSource.Token), tokenSource.Token, TaskCreationOptions.PreferFairness, TaskScheduler.Default);
            }
        }

        private async Task<DateTime> MonitorDevice(TuyaDeviceTcpClientService tuyaDeviceTcpClientService, CancellationToken ct)
        {
            // The first connect happens at once, with no reconnection delay.
            await HandleClientReconnect(ct, false).ConfigureAwait(false);

            TuyaDevices?.InvokeConnectionChanged(this);

            try
            {
                LastLocalDataReceivedTime = LastDataSendTime = DateTime.UtcNow;

                while (!ct.IsCancellationRequested)
                {
                    await Task.Delay(heartBeatTime, ct).ConfigureAwait(false);
                    if (ct.IsCancellationRequested)
                        break;

                    // Example: with a 10 second heartbeat, data 15 seconds old gets a heartbeat,
                    // while data 25 seconds old exceeds the 20 second limit and forces a
                    // disconnect. HandleClientDisconnected then reconnects after
                    // reconnectionDelay.
                    if (Math.Abs((DateTime.UtcNow - LastLocalDataReceivedTime).TotalSeconds) <= (heartBeatTime.TotalSeconds * 2))
                    {
                        if (tcpClient.Client.Connected)
                            await SendTcpHeartbeat().ConfigureAwait(false);
                    }
                    else if (tuyaDeviceTcpClientService.Connected)
                    {
                        Console.WriteLine("TCP client for {0} not receiving data, resetting connection", Id);
                        tuyaDeviceTcpClientService.Disconnect();
                    }
                }
                return LastLocalDataReceivedTime;
            }
            finally
            {
                tuyaDeviceTcpClientService.Disconnect();
                TuyaDevices?.InvokeConnectionChanged(this);
            }
        }

        public void HandleClientConnected(IClientService senderObj, ClientInfo info)
        {
            Console.WriteLine("Device {0} TCP connected", Id);
            // A fresh connection is unverified until a status reply with the right devId arrives.
            // The immediate heartbeat asks for that status.
            tcpClient.Verified = false;
            tcpClient.TryCount = 0;
            Task.Run(() => SendTcpHeartbeat());
        }

        public void HandleClientConnectionFailure(IClientService senderObj, ClientInfo info)
        {
            // The counter is incremented before printing, so the first failure shows attempt 1.
            Console.WriteLine("Device {0} TCP connection failure. Attempt: {1}", Id, ++tcpClient.TryCount);
            // After 10 failed attempts with an unlocked IP the address is dropped; the setter then
            // cancels and discards the client, so no reconnect is scheduled.
            if (!IpLocked && tcpClient.TryCount >= 10)
            {
                IpAddress = null;
                return;
            }

            // A cancelled client was replaced or disposed, so it is not reconnected.
            if (info.CancellationToken.IsCancellationRequested)
                return;

            Task.Run(() => HandleClientReconnect(info.CancellationToken, true));
        }

        public void HandleClientDisconnected(IClientService senderObj, ClientInfo info)
        {
            Console.WriteLine("Device {0} TCP connection disconnected", Id);
            tcpClient.Verified = false;
            tcpClient.TryCount = 0;

            if (info.CancellationToken.IsCancellationRequested)
                return;

            Task.Run(() => HandleClientReconnect(info.CancellationToken, true));
        }

        private async Task HandleClientReconnect(CancellationToken cancellationToken, bool delayConnection = true)
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            // Failure and disconnect paths wait reconnectionDelay (2 seconds by default) before
            // retrying; the initial connect from MonitorDevice does not.
            if (delayConnection)
                await Task.Delay(reconnectionDelay, cancellationToken).ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested)
                return;

            // Connects whichever client is current in the field, not necessarily the one that
            // reported the event.
            tcpClient.Client.Connect();
        }

        public void HandleReceivedData(IClientService senderObj, DataContainer data)
        {
            // Stamped before decoding, so even frames that fail to parse keep the monitor loop
            // from resetting the connection.
            LastLocalDataReceivedTime = DateTime.UtcNow;

            try
            {
                var (messageId, payload) = TuyaNetwork.DecodeDeviceData(data.Payload);
                switch ((TuyaDeviceCommand)messageId)
                {
                    case TuyaDeviceCommand.TcpStatus:
                        // TcpStatus payloads are plain JSON; the device's error text is skipped,
                        // yet the status time is still updated.
                        if (payload != "json obj data unvalid")
                            HandleStatus(TuyaClient.ExpandJson(JsonConvert.DeserializeObject<Dictionary<string, object>>(payload)), false);
                        LastStatusUpdateTime = DateTime.UtcNow;
                        break;

                    case TuyaDeviceCommand.TcpStateChanged:
                        // State-change payloads are encrypted with the local key and the protocol
                        // version last reported by the device.
                        var decodedData = TuyaNetwork.DecryptDeviceData(payload, LocalKey, Version);
                        HandleStatus(TuyaClient.ExpandJson(JsonConvert.DeserializeObject<Dictionary<string, object>>(decodedData)), false);
                        LastStatusUpdateTime = DateTime.UtcNow;
                        break;

                    case TuyaDeviceCommand.TcpCommand:
                        LastStatusUpdateTime = DateTime.UtcNow;
                        break;

                    default:
                        Console.WriteLine("Unknwown data received: " + messageId);
                        Console.WriteLine(payload);
                        break;
                }
            }
            catch (JsonException) { }
            catch (ProtocolViolationException) { }
        }

        public void HandleSentData(IClientService senderObj, DataContainer data)
        {
        }

        protected async Task<bool> SendTcpHeartbeat()
        {
            // Heartbeats pass verifyDevice false, because they are what leads to verification
            // through the status reply.
            return await SendTcpData(BuildTcpGetStatus(), false).ConfigureAwait(false);
        }

        internal async Task<bool> SendMqttHeartbeat()
        {
            Console.WriteLine("Heartbeat request for {0}", Id);
            // An MQTT request with protocol 17 and no dps.
            return await SendMqttData(BuildMqttCommand(null, 17)).ConfigureAwait(false);
        }

        protected async Task<bool> SendCommand(Dictionary<string, object> dps)
        {
            // TCP is tried first and needs a verified link; MQTT with protocol 5 is the fallback.
            // LastDataSendTime moves only when one of them succeeds.
            if (!(await SendTcpData(BuildTcpCommand(dps), true).ConfigureAwait(false)))
            {
                if (!(await SendMqttData(BuildMqttCommand(dps, 5)).ConfigureAwait(false)))
                    return false;
            }

            LastDataSendTime = DateTime.UtcNow;
            return true;
        }

        private async Task<bool> SendTcpData(byte[] data, bool verifyDevice)
        {
            if ((verifyDevice && !tcpClient.Verified)
                || tcpClient.Client == null || !tcpClient.Client.Connected)
                return false;

            // Waits up to 250 ms for a reply to the previous send so that commands do not pile
            // onto a device that has not yet answered.
            await DelaySendUntilReceipt(250, tcpClient.TokenSource.Token).ConfigureAwait(false);
            return tcpClient.Client.Send(data);
        }

        private async Task<bool> SendMqttData(byte[] data)
        {
            if (!TuyaDevices.TuyaNetwork.MqttConnected)
                return false;

            await DelaySendUntilReceipt(250, default).ConfigureAwait(false);
            return await TuyaDevices.TuyaNetwork.MqttSend(Id, data).ConfigureAwait(false);
        }

        private async Task DelaySendUntilReceipt(long maxDelay, CancellationToken cancellationToken)
        {
            var loopStartTime = DateTime.UtcNow;
            // Example: a send with no reply yet leaves LastDataSendTime ahead of
            // LastDataReceivedTime, so the loop polls every 10 ms and gives up after about 250 ms,
            // after which the caller sends anyway.
            while (LastDataSendTime > LastDataReceivedTime && Math.Abs((DateTime.UtcNow - loopStartTime).TotalMilliseconds) < maxDelay)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                // The default token cannot be cancelled, so the delay is awaited without one.
                if (!cancellationToken.Equals(default(CancellationToken)))
                    await Task.Delay(10, cancellationToken).ConfigureAwait(false);
                else
                    await Task.Delay(10).ConfigureAwait(false);
            }
        }

        internal void HandleMqttData(byte[] data)
        {
            // MQTT payloads always use version "2.1" for decryption, regardless of the TCP
            // Version.
            var decodedData = TuyaNetwork.DecryptDeviceData(Encoding.UTF8.GetString(data), LocalKey, "2.1");
            if (string.IsNullOrWhiteSpace(decodedData))
                return;

            Dictionary<string, dynamic> jsonObj = TuyaClient.ExpandJson(JsonConvert.DeserializeObject<Dictionary<string, object>>(decodedData));
            if (jsonObj.ContainsKey("protocol"))
            {
                LastMqttDataReceivedTime = DateTime.UtcNow;
                // Only protocol 4 is treated as a status update; other protocols are just printed.
                // Any message with a protocol field updates the MQTT receive time.
                var command = (long)jsonObj["protocol"];
                if (command == 4L)
                    HandleStatus(jsonObj, true);
                else
                    Console.WriteLine("Mqtt: " + decodedData);
            }
        }

        private void HandleStatus(Dictionary<string, dynamic> status, bool fromMqtt)
        {
            try
            {
                // MQTT messages nest devId and dps under "data"; TCP status has them at the top
                // level.
                string deviceId = fromMqtt ? status["data"]["devId"] : status["devId"];

                if (!fromMqtt)
                    Version = (status.ContainsKey("version")) ? status["version"] : Version;

                if (deviceId != Id)
                {
                    // A TCP status reporting another device id means this address belongs to some
                    // other device, so an unlocked address is cleared and monitoring stops.
                    if (!fromMqtt && !IpLocked)
                        IpAddress = null;
                    return;
                }

                // Any status that matches this device's id, from either path, marks the TCP link
                // as verified and allows commands over TCP.
                tcpClient.Verified = true;
                if (status.ContainsKey("s"))
                {
                    lock (this)
                    {
                        var sequenceId = status["s"];
                        // Example: with SequenceNumber 100, s = 95 is dropped as stale, while s =
                        // 50 is accepted as a counter restart because it is 10 or more below.
                        if (sequenceId <= SequenceNumber
                            && Math.Abs(sequenceId - SequenceNumber) < 10) // Guard against buffer underflows/overflows
                            return;
                        SequenceNumber = status["s"];
                    }
                }

                if (TuyaDeviceDataPoints == null)
                    return;

                var dps = fromMqtt ? status["data"]["dps"] : status["dps"];
                var changes = TuyaDeviceDataPoints.ProcessUpdates(this, dps);
                if (changes == null)
                    return;

                TuyaDevices?.InvokeDeviceChanged(this, changes);
            }
            catch (Exception ex)
            {
                // Any failure, including missing keys, is wrapped so that HandleReceivedData can
                // catch it; HandleMqttData does not catch it.
                throw new ProtocolViolationException(string.Format("Count not parse status {0}", ex.Message));
            }
        }

        private byte[] BuildTcpGetStatus()
        {
            var jsonObj = new Dictionary<string, object>
            {
                ["gwId"] = Id,
                ["devId"] = Id
            };
            var jsonPayload = JsonConvert.SerializeObject(jsonObj);
            // Status requests are framed without encryption and name the device as both gateway
            // and device.
            return TuyaNetwork.ConstructBuffer(TuyaNetwork.CreateUnencryptedPayload(jsonPayload), TuyaDeviceCommand.TcpStatus);
        }

        private byte[] BuildTcpCommand(Dictionary<string, object> dps)
        {
            var jsonObj = new Dictionary<string, object>
            {
                ["t"] = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds.ToString("0"),
                ["devId"] = Id,
                ["dps"] = dps,
                ["uid"] = ""
            };
            var jsonPayload = JsonConvert.SerializeObject(jsonObj);
            // Commands are encrypted with the device's local key and current Version before
            // framing.
            return TuyaNetwork.ConstructBuffer(TuyaNetwork.CreateEncryptedPayload(jsonPayload, LocalKey, Version), TuyaDeviceCommand.TcpCommand);
        }

        private byte[] BuildMqttCommand(Dictionary<string, object> dps, int protocol)
        {
            var data = new Dictionary<string, object> { ["devId"] = Id };
            // Omitting dps yields the bare request used by SendMqttHeartbeat.
            if (dps != null)
                data.Add("dps", dps);

            var jsonObj = new Dictionary<string, object>
            {
                ["protocol"] = protocol,
                ["t"] = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds.ToString("0"),
                ["data"] = data
            };
            var jsonPayload = JsonConvert.SerializeObject(jsonObj);
            // Unlike TCP messages this is not framed with ConstructBuffer; the encrypted payload
            // is handed straight to MqttSend.
            return TuyaNetwork.CreateEncryptedPayload(jsonPayload, LocalKey, "2.1");
        }
    }
}
