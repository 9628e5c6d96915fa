// Stand-in for the Tuya cloud broker: an MQTTnet broker on 127.0.0.1 that lets in apps with a
// live cloud session and hands what they send on smart/mb/out/{devId} to the device stand-ins.
using System;
using System.Buffers;
using System.Net;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace TuyaStandIn
{
    public class BrokerStandIn : IDisposable
    {
        private const string OutTopic = "smart/mb/out/";
        private readonly CloudStandIn cloud;
        private MqttServer server;

        public BrokerStandIn(CloudStandIn cloud)
        {
            this.cloud = cloud;
        }

        /// <summary>A message an app sent to a device: device id, payload.</summary>
        internal event Action<string, byte[]> DeviceMessage;

        public async Task Start(int port)
        {
            var options = new MqttServerOptionsBuilder()
                .WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
                .WithDefaultEndpointPort(port)
                .Build();
            server = new MqttServerFactory().CreateMqttServer(options);
            server.ValidatingConnectionAsync += e =>
            {
                if (!cloud.IsLiveSession(e.UserName, e.Password))
                    e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                return Task.CompletedTask;
            };
            server.InterceptingPublishAsync += e =>
            {
                var topic = e.ApplicationMessage.Topic;
                if (topic.StartsWith(OutTopic, StringComparison.Ordinal))
                    DeviceMessage?.Invoke(topic.Substring(OutTopic.Length), e.ApplicationMessage.Payload.ToArray());
                return Task.CompletedTask;
            };
            await server.StartAsync().ConfigureAwait(false);
        }

        /// <summary>Publishes what a device sends to the apps, on smart/mb/in/{devId}.</summary>
        internal Task Publish(string devId, byte[] payload)
        {
            var message = new MqttApplicationMessageBuilder().WithTopic("smart/mb/in/" + devId).WithPayload(payload).Build();
            return server.InjectApplicationMessage(new InjectedMqttApplicationMessage(message) { SenderClientId = devId });
        }

        public void Dispose()
        {
            server?.StopAsync().Wait();
            server?.Dispose();
        }
    }
}
