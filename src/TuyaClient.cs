/*
 * Holds the client's configuration and connection state and sets up one HTTP endpoint per request
 * type. The constructors build endpoint URLs from templates and a region, then create HttpClients
 * through TuyaHttpClientFactory. The HTTP methods in the other part of this class read the
 * credentials, session and endpoint map. Disposal cancels the shared cancellation source and
 * clears the endpoint map.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Collections.Generic;
using TuyaSmart.Cloud.Internal;
using TuyaSmart.Cloud.Config;
using System.Threading.Tasks;
using TuyaSmart.Util;
using TuyaSmart.Cloud.Model;

namespace TuyaSmart
{
    public partial class TuyaClient : IDisposable
    {
        /// <summary>
        /// The dispose action cancels every request and delay that carries this client's token,
        /// then empties the endpoint map.
        /// </summary>
        [NonSerialized]
        protected readonly DisposeService<TuyaClient> DisposeService = null;
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// The dispose action only reads cancellationTokenSource when it runs, so creating the
        /// source after registering it is fine.
        /// </summary>
        private TuyaClient()
        {
            this.DisposeService = new DisposeService<TuyaClient>(this,
                (ps) =>
                {
                    this.cancellationTokenSource.Cancel();
                    this.RequestToUriMap.Clear();
                }, null);
            this.cancellationTokenSource = new CancellationTokenSource();
        }

        internal string AccessId { get; private set; }

        internal string AccessKey { get; private set; }

        private readonly TuyaClient.AccessKeyTypeEnum AccessKeyType;

        internal string DeviceId { get; private set; }

        internal TuyaCredentials Credentials { get; private set; }
        /// <summary>
        /// Reads through Credentials, so it throws NullReferenceException while no credentials are
        /// set.
        /// </summary>
        public string AccountId { get { return this.Credentials.AccountId; } }

        internal ClientConfig ClientConfig { get; private set; }
        internal string Session { get; private set; }
        internal string Uid { get; private set; }
        internal string Ecode { get; private set; }
        internal string RegionCode { get; private set; }
        internal string PartnerIdentity { get; private set; }
        internal string MqttEndpointUri { get; private set; }

        /// <summary>
        /// Called by DoRequest instead of UserLogin when a request fails with USER_SESSION_LOSS.
        /// </summary>
        private Func<TuyaClient, CancellationToken, Task<ResponseMessage>> LoginCallback { get; set; }

        /// <summary>
        /// Maps each request type to its endpoint URL and the HttpClient for that endpoint. Cloud
        /// and App share the same pair. Unknown maps to nulls, which SendRequest never uses.
        /// </summary>
        private readonly Dictionary<RequestMessage.RequestType, KeyValuePair<string, HttpClient>> RequestToUriMap;

        public enum AccessKeyTypeEnum
        {
            Cloud = 1,
            Ios = 2,
            Android = 3,
            DeviceHardware = 4
        };

        /// <summary>
        /// Uses a default ClientConfig, so the built-in endpoint templates apply.
        /// </summary>
        public TuyaClient(TuyaClient.AccessKeyTypeEnum accessKeyType, string accessId, string accessKey, string region, string deviceId, TuyaCredentials credentials = null, Func<TuyaClient, CancellationToken, Task<ResponseMessage>> LoginCallback = null)
            : this(accessKeyType, accessId, accessKey, region, deviceId, credentials, new ClientConfig(), LoginCallback)
        {

        }

        public TuyaClient(TuyaClient.AccessKeyTypeEnum accessKeyType, string accessId, string accessKey, string region, string deviceId, TuyaCredentials credentials, ClientConfig config, Func<TuyaClient, CancellationToken, Task<ResponseMessage>> LoginCallback)
            : this()
        {
            this.AccessKeyType = accessKeyType;
            this.AccessId = accessId;
            this.AccessKey = accessKey;
            this.DeviceId = deviceId;
            this.Credentials = credentials;
            this.ClientConfig = config;
            this.LoginCallback = LoginCallback;
            // For example, a region of "eu" turns the default template into the cloud URL with
            // ".tuyaeu.com". A template from the config is used instead when it is set.
            var cloudEndpointUri = (config.CloudEndpointTemplate ?? cloudEndUriTemplate).Replace("[REGION]", region);
            var hardwareEndpointUri = (config.HardwareEndpointTemplate ?? hardwareEndUriTemplate).Replace("[REGION]", region);
            this.MqttEndpointUri = (config.MqttEndpointTemplate ?? mqttEndUriTemplate).Replace("[REGION]", region);
            var cloudHttpClient = TuyaHttpClientFactory.GetInstance().GetDefaultClient(this.ClientConfig, new Uri(cloudEndpointUri));
            var hardwareHttpClient = TuyaHttpClientFactory.GetInstance().GetDefaultClient(this.ClientConfig, new Uri(hardwareEndpointUri));
            this.RequestToUriMap = new Dictionary<RequestMessage.RequestType, KeyValuePair<string, HttpClient>>();
            this.RequestToUriMap.Add(RequestMessage.RequestType.Cloud, new KeyValuePair<string, HttpClient>(cloudEndpointUri, cloudHttpClient));
            this.RequestToUriMap.Add(RequestMessage.RequestType.Device, new KeyValuePair<string, HttpClient>(hardwareEndpointUri, hardwareHttpClient));
            this.RequestToUriMap.Add(RequestMessage.RequestType.App, new KeyValuePair<string, HttpClient>(cloudEndpointUri, cloudHttpClient));
            this.RequestToUriMap.Add(RequestMessage.RequestType.Unknown, new KeyValuePair<string, HttpClient>(null, null));
            this.Session = null;
            this.Uid = null;
            // RegionCode is fixed here regardless of the region argument. It is the value passed
            // to the Wi-Fi registration calls.
            this.RegionCode = "AZ";

        }

        /// <summary>
        /// Delegates to DisposeService, which runs the action registered in the private
        /// constructor.
        /// </summary>
        public void Dispose()
        {
            this.DisposeService.Dispose(true);
        }
    }
}
