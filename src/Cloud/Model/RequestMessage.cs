/*
 * Holds the fields of one cloud API call, which the signer and the sending client read through the
 * getters. The time is stamped once, in Unix seconds, when the message is built. The parameters
 * become the JSON post data. The prefix of the API name decides the endpoint kind.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;

namespace TuyaSmart.Cloud.Model
{
    /// <summary>One call of the cloud API: its fields, parameters and cancellation token.</summary>
    public class RequestMessage
    {
        /// <summary>
        /// The kinds GetRequestType picks from the API name; Unknown also covers a null name.
        /// </summary>
        public enum RequestType
        {
            Cloud,
            Device,
            App,
            Unknown
        }

        private readonly CancellationToken cancellationToken;
        private string api;
        private string apiVersion;
        private string lang;
        private string ttid;
        private string appVersion;
        private string deviceId;
        private string os;
        private string clientId;
        private string session;
        private string uuid;
        private readonly string time;
        private Dictionary<string, object> parameters;

        public RequestMessage(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
            // The time is fixed here, so a message built now and sent later still carries its
            // build time, and the signed time matches the time it sends.
            this.time = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        }

        public CancellationToken GetCancellationToken() => cancellationToken;

        public string GetApi() => api;
        public void SetApi(string api) => this.api = api;

        public string GetApiVersion() => apiVersion;
        public void SetApiVersion(string apiVersion) => this.apiVersion = apiVersion;

        public string GetLang() => lang;
        public void SetLang(string lang) => this.lang = lang;

        public string GetTtid() => ttid;
        public void SetTtid(string ttid) => this.ttid = ttid;

        public string GetAppVersion() => appVersion;
        public void SetAppVersion(string appVersion) => this.appVersion = appVersion;

        public string GetDeviceid() => deviceId;
        public void SetDeviceid(string deviceId) => this.deviceId = deviceId;

        public string GetOs() => os;
        public void SetOs(string os) => this.os = os;

        public string GetClientId() => clientId;
        public void SetClientId(string clientId) => this.clientId = clientId;

        public string GetSession() => session;
        public void SetSession(string session) => this.session = session;

        /// <summary>No caller sets a uuid, so the query leaves it out.</summary>
        public string GetUuid() => uuid;

        public string GetTime() => time;

        /// <summary>
        /// The dictionary is kept by reference, so changes made to it after this call still show up
        /// in GetPostData.
        /// </summary>
        public void SetParams(Dictionary<string, object> parameters) => this.parameters = parameters;

        /// <summary>The parameters as JSON, or null when there are none (the request then goes as GET).</summary>
        public string GetPostData()
        {
            // A null and an empty dictionary both give null; UserLogout, for instance, passes null
            // and so sends no body.
            return parameters == null || parameters.Count == 0 ? null : JsonConvert.SerializeObject(parameters);
        }

        /// <summary>The endpoint kind, taken from the API name.</summary>
        public RequestType GetRequestType()
        {
            // The prefixes are matched ordinally and so are case-sensitive: "tuya.m.user.logout"
            // gives App, while "Tuya.m.user.logout" or "tuya.mx.foo" gives Unknown.
            if (api == null)
                return RequestType.Unknown;
            if (api.StartsWith("tuya.m.", StringComparison.Ordinal))
                return RequestType.App;
            if (api.StartsWith("tuya.cloud.", StringComparison.Ordinal))
                return RequestType.Cloud;
            if (api.StartsWith("tuya.device.", StringComparison.Ordinal))
                return RequestType.Device;
            return RequestType.Unknown;
        }
    }
}
