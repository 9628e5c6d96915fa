// Stand-in for the Tuya cloud API: answers the API names the library sends, from the state
// loaded from standin.json (accounts, sessions, products, devices, pairing tokens).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;
using TuyaSmart.Cloud.Internal;

namespace TuyaStandIn
{
    /// <summary>A device as the cloud and the device stand-in both see it.</summary>
    public class DeviceState
    {
        public JObject Info;
        public JObject Dps;
        /// <summary>The epoch time stamp ("t") of the last command, which a device holds against its own clock.</summary>
        public long LastCommandTime;

        public string Id => (string)Info["devId"];

        public string Owner
        {
            get => (string)Info["owner"];
            set => Info["owner"] = value;
        }
    }

    public class CloudStandIn : IDisposable
    {
        private class PairingToken
        {
            public string Owner;
            public string Secret;
            public List<string> DeviceIds = new List<string>();
        }

        private readonly JObject data;
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        private readonly Dictionary<string, string> resetCodes = new Dictionary<string, string>();
        private readonly Dictionary<string, PairingToken> tokens = new Dictionary<string, PairingToken>();

        public CloudStandIn(JObject data)
        {
            this.data = data;
            Devices = data["devices"].Select(device => new DeviceState { Info = (JObject)device, Dps = (JObject)device["dps"] }).ToList();
        }

        public List<DeviceState> Devices { get; }

        public void Start(int port)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = await listener.GetContextAsync();
                        Task.Run(() => Handle(context));
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>The code last mailed to the account, as printed on the console.</summary>
        public string MailedResetCode(string email)
        {
            lock (this)
                return resetCodes.TryGetValue(email, out var code) ? code : null;
        }

        internal bool IsLiveSession(string uid, string sid)
        {
            lock (this)
                return sid != null && sessions.TryGetValue(sid, out var email) && (string)Account(email)["uid"] == uid;
        }

        /// <summary>A device that received a token joins the token's account, if the token and secret are live.</summary>
        internal bool Register(string token, string secret, DeviceState device)
        {
            lock (this)
            {
                if (!tokens.TryGetValue(token, out var pairingToken) || pairingToken.Secret != secret)
                    return false;
                device.Owner = pairingToken.Owner;
                if (!pairingToken.DeviceIds.Contains(device.Id))
                    pairingToken.DeviceIds.Add(device.Id);
                return true;
            }
        }

        private void Handle(HttpListenerContext context)
        {
            JObject answer;
            try
            {
                string postData = null;
                if (context.Request.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(context.Request.InputStream))
                        postData = HttpUtility.ParseQueryString(reader.ReadToEnd())["postData"];
                }
                answer = Answer(context.Request.QueryString, postData);
            }
            catch (Exception ex)
            {
                answer = Error("SERVER_ERROR", ex.Message);
            }
            var body = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private JObject Answer(System.Collections.Specialized.NameValueCollection query, string postData)
        {
            var fields = query.AllKeys.Where(name => name != "sign" && name != "uuid").ToDictionary(name => name, name => query[name]);
            fields["postData"] = postData;
            var accessKey = (string)data["accessKeys"][query["clientId"] ?? string.Empty];
            if (accessKey == null || AtopThirdCloudMobileSignUtil.Sign(fields, accessKey) != query["sign"])
                return Error("SIGN_INVALID", "The request signature is invalid");
            var parameters = postData == null ? new JObject() : JObject.Parse(postData);
            var api = query["a"];
            lock (this)
            {
                switch (api)
                {
                    case "tuya.m.country.list":
                        return Ok(data["countries"]);
                    case "tuya.m.user.email.password.login":
                        return Login(parameters);
                    case "tuya.m.user.email.password.reset.code":
                        return SendResetCode(parameters);
                    case "tuya.m.user.email.password.reset":
                        return ResetPassword(parameters);
                }
                if (!sessions.TryGetValue(query["sid"] ?? string.Empty, out var email))
                    return Error("USER_SESSION_LOSS", "The session is lost, log in again");
                switch (api)
                {
                    case "tuya.m.user.logout":
                        sessions.Remove(query["sid"]);
                        return Ok(true);
                    case "tuya.m.device.list":
                        return Ok(new JObject { ["devices"] = new JArray(Devices.Where(device => device.Owner == email).Select(DeviceEntry)) });
                    case "tuya.m.device.get":
                        var found = Devices.FirstOrDefault(device => device.Id == (string)parameters["devId"] && device.Owner == email);
                        return found == null ? Error("DEVICE_NOT_FOUND", "No such device in this account") : Ok(DeviceEntry(found));
                    case "tuya.m.device.ref.info.list":
                        var productIds = parameters["productIds"].Values<string>().ToList();
                        return Ok(new JArray(data["products"].Where(product => productIds.Contains((string)product["id"]))));
                    case "tuya.m.device.token.create":
                        var token = RandomText(8);
                        tokens[token] = new PairingToken { Owner = email, Secret = RandomText(4) };
                        return Ok(new JObject { ["token"] = token, ["secret"] = tokens[token].Secret });
                    case "tuya.m.device.list.token":
                        if (!tokens.TryGetValue((string)parameters["token"] ?? string.Empty, out var pairingToken) || pairingToken.Owner != email)
                            return Error("TOKEN_INVALID", "No such token");
                        return Ok(new JArray(pairingToken.DeviceIds.Select(id => Devices.First(device => device.Id == id)).Select(device =>
                            new JObject { ["id"] = device.Id, ["productId"] = device.Info["productId"], ["verSw"] = device.Info["verSw"] })));
                    default:
                        return Error("API_NOT_FOUND", "Unknown API " + api);
                }
            }
        }

        private JObject Login(JObject parameters)
        {
            var account = Account((string)parameters["email"]);
            if (account == null || (string)account["password"] != (string)parameters["passwd"] || (string)account["countryCode"] != (string)parameters["countryCode"])
                return Error("USER_PASSWD_WRONG", "Wrong account or password");
            var sid = RandomText(24);
            sessions[sid] = (string)account["email"];
            return Ok(new JObject
            {
                ["sid"] = sid,
                ["uid"] = account["uid"],
                ["ecode"] = RandomText(16),
                ["partnerIdentity"] = "p1000001"
            });
        }

        private JObject SendResetCode(JObject parameters)
        {
            var account = Account((string)parameters["email"]);
            if (account == null)
                return Error("USER_NOT_EXISTS", "No such account");
            var code = RandomNumberGenerator.GetInt32(1000000).ToString("000000");
            resetCodes[(string)account["email"]] = code;
            // The code is only printed, unlike the real cloud, which mails it to the account's
            // address.
            Console.WriteLine("[mail to {0}] Your password reset code is {1}", account["email"], code);
            return Ok(true);
        }

        private JObject ResetPassword(JObject parameters)
        {
            var email = (string)parameters["email"];
            var account = Account(email);
            if (account == null || !resetCodes.TryGetValue(email, out var code) || code != (string)parameters["code"])
                return Error("RESET_CODE_INVALID", "The reset code is wrong");
            resetCodes.Remove(email);
            account["password"] = parameters["passwd"];
            foreach (var sid in sessions.Where(session => session.Value == email).Select(session => session.Key).ToList())
                sessions.Remove(sid);
            return Ok(true);
        }

        private JObject Account(string email)
        {
            return (JObject)data["accounts"].FirstOrDefault(account => (string)account["email"] == email);
        }

        private JObject DeviceEntry(DeviceState device)
        {
            var product = data["products"].First(p => (string)p["id"] == (string)device.Info["productId"]);
            // Every device is reported as online here whatever its state, unlike the real cloud,
            // which reports whether the device is connected.
            return new JObject
            {
                ["devId"] = device.Id,
                ["name"] = device.Info["name"],
                ["productId"] = device.Info["productId"],
                ["localKey"] = device.Info["localKey"],
                ["verSw"] = device.Info["verSw"],
                ["isOnline"] = true,
                ["dps"] = DpsOf(device),
                ["schemaInfo"] = product["schemaInfo"]
            };
        }

        private static JToken DpsOf(DeviceState device)
        {
            lock (device)
                return device.Dps.DeepClone();
        }

        private static string RandomText(int length)
        {
            return RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", length);
        }

        private static JObject Ok(JToken result)
        {
            return new JObject { ["success"] = true, ["result"] = result };
        }

        private static JObject Error(string code, string message)
        {
            return new JObject { ["success"] = false, ["errorCode"] = code, ["errorMsg"] = message };
        }
    }
}
