using System;
using System.Net;

namespace TuyaSmart.Cloud.Config
{
    /// <summary>
    /// Client settings. The endpoint templates replace the built-in ones ("[REGION]" is replaced
    /// by the region); null keeps the built-in template. They point runs and tests at this machine.
    /// </summary>
    public class ClientConfig
    {
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

        public string CloudEndpointTemplate { get; set; }

        public string HardwareEndpointTemplate { get; set; }

        /// <summary>The cloud broker, as mqtt://host:port.</summary>
        public string MqttEndpointTemplate { get; set; }

        /// <summary>The address the UDP beacon listener binds to.</summary>
        public IPAddress BeaconListenAddress { get; set; } = IPAddress.Any;
    }
}
