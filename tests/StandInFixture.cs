/*
 * Starts one TuyaStandIn.StandIn for a shared xunit collection and disposes it when that
 * collection is done. Static helpers build a TuyaClient aimed at loopback endpoints, run async
 * code under a chosen local time zone, and poll until a condition holds.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using TuyaSmart.Cloud.Config;
using TuyaSmart.Cloud.Model;
using Xunit;

namespace TuyaSmart.Tests
{
    /// <summary>Starts the stand-in (cloud API, broker, devices) once for the tests that use it or bind 6666/6668.</summary>
    public sealed class StandInFixture : IDisposable
    {
        public StandInFixture()
        {
            // xunit calls fixture constructors synchronously, so the async start is blocked on
            // here.
            StandIn = TuyaStandIn.StandIn.Start().GetAwaiter().GetResult();
        }

        public TuyaStandIn.StandIn StandIn { get; }

        public void Dispose()
        {
            StandIn.Dispose();
        }

        public static TuyaClient NewClient(string email = "user@example.com", string password = "secret1", string countryCode = "1",
            string accessKey = "standin-access-key", string mqttEndpoint = "mqtt://127.0.0.1:1883")
        {
            // Cloud and hardware calls both go to port 8090; only the MQTT endpoint is a
            // parameter.
            var config = new ClientConfig
            {
                CloudEndpointTemplate = "http://127.0.0.1:8090/api.json",
                HardwareEndpointTemplate = "http://127.0.0.1:8090/gw.json",
                MqttEndpointTemplate = mqttEndpoint,
                BeaconListenAddress = IPAddress.Loopback
            };
            return new TuyaClient(TuyaClient.AccessKeyTypeEnum.Android, "standin-access-id", accessKey, "eu", "test-phone",
                new TuyaCredentials(email, password, countryCode), config, null);
        }

        /// <summary>Runs the action with the process's local time zone set to the given one.</summary>
        public static async Task<T> InTimeZone<T>(string zone, Func<Task<T>> action)
        {
            var saved = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", zone);
            // Dropping the cache makes TimeZoneInfo.Local re-read TZ; without it the old zone
            // would stay in effect.
            TimeZoneInfo.ClearCachedData();
            try
            {
                return await action();
            }
            finally
            {
                // Runs even when the action throws; if TZ was unset, setting it back to null
                // removes it again.
                Environment.SetEnvironmentVariable("TZ", saved);
                TimeZoneInfo.ClearCachedData();
            }
        }

        public static async Task<bool> Until(Func<bool> condition, int seconds = 15)
        {
            // Checks every 50 ms, so the default 15 seconds allows 300 checks; zero or fewer
            // seconds means no waiting.
            for (var i = 0; i < seconds * 20 && !condition(); i++)
                await Task.Delay(50);
            // A last check catches a condition that became true during the final delay.
            return condition();
        }
    }

    /// <summary>
    /// Test classes marked [Collection("StandIn")] share one fixture instance and do not run in
    /// parallel with each other.
    /// </summary>
    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
