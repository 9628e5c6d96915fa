// Stand-in for the hosts that can't be had here: the Tuya cloud API (on 127.0.0.1), the Tuya
// cloud broker (an MQTTnet broker on 127.0.0.1) and a few Tuya devices (each on its own
// loopback address), all played from standin.json. Not the real services: a plain working
// replacement that lets the library run against something.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TuyaStandIn
{
    public sealed class StandIn : IDisposable
    {
        public const int CloudPort = 8090;
        public const int BrokerPort = 1883;

        private StandIn(JObject data)
        {
            Cloud = new CloudStandIn(data);
            Broker = new BrokerStandIn(Cloud);
            Devices = new DeviceStandIns(data, Cloud, Broker);
        }

        public CloudStandIn Cloud { get; }

        public BrokerStandIn Broker { get; }

        public DeviceStandIns Devices { get; }

        /// <summary>Starts the cloud API, the broker and the devices; pairing adds the listeners of factory-new devices on UDP 6669 and 30011 (on every address: only inside a network namespace).</summary>
        public static async Task<StandIn> Start(bool pairing = false)
        {
            var data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "standin.json")));
            var standIn = new StandIn(data);
            standIn.Cloud.Start(CloudPort);
            await standIn.Broker.Start(BrokerPort).ConfigureAwait(false);
            standIn.Devices.Start(pairing);
            return standIn;
        }

        public void Dispose()
        {
            Devices.Dispose();
            Broker.Dispose();
            Cloud.Dispose();
        }

        public static async Task Main(string[] args)
        {
            using (var standIn = await Start(Array.IndexOf(args, "--pairing") >= 0))
            {
                Console.WriteLine("Cloud API on http://127.0.0.1:{0}/api.json, broker on 127.0.0.1:{1}; Ctrl+C stops", CloudPort, BrokerPort);
                var stopped = new TaskCompletionSource<bool>();
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.TrySetResult(true); };
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => stopped.TrySetResult(true);
                await stopped.Task;
            }
        }
    }
}
