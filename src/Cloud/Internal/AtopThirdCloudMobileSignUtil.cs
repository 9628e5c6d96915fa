using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TuyaSmart.Cloud.Model;

namespace TuyaSmart.Cloud.Internal
{
    /// <summary>
    /// The rule: take the request's fields under their query names (a, v, lang, deviceId,
    /// appVersion, ttid, os, clientId, sid, time) and its postData, leave out the null or blank
    /// ones, sort them by name (ordinal), join them as "name=value" with "||", and sign that text
    /// with HMAC-SHA256 keyed by the access key; the sign is the lower-case hex of the hash.
    /// </summary>
    internal static class AtopThirdCloudMobileSignUtil
    {
        internal static string GetSign(RequestMessage request, string accessKey, TuyaClient.AccessKeyTypeEnum accessKeyType)
        {
            return Sign(new Dictionary<string, string>
            {
                { "a", request.GetApi() },
                { "v", request.GetApiVersion() },
                { "lang", request.GetLang() },
                { "deviceId", request.GetDeviceid() },
                { "appVersion", request.GetAppVersion() },
                { "ttid", request.GetTtid() },
                { "os", request.GetOs() },
                { "clientId", request.GetClientId() },
                { "sid", request.GetSession() },
                { "time", request.GetTime() },
                { "postData", request.GetPostData() }
            }, accessKey);
        }

        internal static string Sign(IDictionary<string, string> fields, string accessKey)
        {
            var text = string.Join("||", fields
                .Where(field => !string.IsNullOrWhiteSpace(field.Value))
                .OrderBy(field => field.Key, StringComparer.Ordinal)
                .Select(field => field.Key + "=" + field.Value));
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(accessKey)))
                return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}
