/*
 * Wraps calls to the Tuya cloud HTTP API and builds device Wi-Fi registration on top of them. Each
 * call starts from GetDefaultRequest, goes through DoRequest for retries and session recovery,
 * then through SendRequest, which signs the query string and picks an endpoint. HandleResponse
 * turns the reply's success flag into a ResponseMessage, and ExpandJson turns nested JSON text in
 * the result into dictionaries and lists. Login state (Session, Uid and related fields) is set by
 * UserLogin, cleared by SetCredentials and PasswordReset, and read by requestToQueryStr on every
 * request. The registration methods create a token, hand it to TuyaWifiRegistration, then poll the
 * cloud until devices appear, reporting progress through the two events.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;
using TuyaSmart.Cloud.Model;
using System.Collections.Specialized;
using System.Text;
using System.Collections;
using TuyaSmart.Cloud.Internal;
using System.Collections.Generic;
using TuyaSmart.Device;
using TuyaSmart.Util;
using System.Threading;

namespace TuyaSmart
{
    public partial class TuyaClient
    {
        /// <summary>
        /// The [REGION] placeholder in these templates is replaced with the constructor's region
        /// argument. A template from ClientConfig takes precedence over the matching default here.
        /// </summary>
        private static string cloudEndUriTemplate = "https://a1.tuya[REGION].com/api.json";
        private static string hardwareEndUriTemplate = "https://a.gw.tuya[REGION].com/gw.json";
        private static string mqttEndUriTemplate = "mqtt://m1.tuya[REGION].com:1883";

        /// <summary>
        /// Session and Uid are cleared so that the next request is not signed with a session that
        /// belongs to the previous credentials. The next USER_SESSION_LOSS reply then triggers a
        /// fresh login in DoRequest. Returns this so the call can be chained.
        /// </summary>
        internal TuyaClient SetCredentials(TuyaCredentials credentials)
        {
            this.Credentials = credentials;
            this.Session = null;
            this.Uid = null;
            return this;
        }

        /// <summary>
        /// Every request carries the client's own cancellation token, so disposing the client
        /// cancels HTTP calls and delays that are still in flight. Callers still have to set the
        /// API name, the version and any parameters.
        /// </summary>
        internal RequestMessage GetDefaultRequest()
        {
            var returnVal = new RequestMessage
            (
                this.cancellationTokenSource.Token
            );
            returnVal.SetLang("en");
            returnVal.SetTtid("JalsaRaSoftware");
            returnVal.SetAppVersion("1.0");
            returnVal.SetDeviceid(this.DeviceId);
            switch (this.AccessKeyType)
            {
                case AccessKeyTypeEnum.Ios:
                    returnVal.SetOs("RendarenTuyaPlugin");
                    break;
                case AccessKeyTypeEnum.Android:
                    returnVal.SetOs("RendarenTuyaPlugin");
                    break;
                case AccessKeyTypeEnum.Cloud:
                    returnVal.SetOs("RendarenTuyaPlugin");
                    break;

                default:
                    returnVal.SetOs("RendarenTuyaPlugin");
                    break;
            }

            return returnVal;
        }

        /// <summary>
        /// Returns the first successful response, or the first error that is not a lost session. A
        /// USER_SESSION_LOSS error on any API other than a login triggers a login and, if that
        /// succeeds, the same request is sent again. Exceptions are retried after a one-second
        /// pause. With retryCount starting at 4, the check sees 4, 3, 2, 1 and then 0, so the fifth
        /// exception is rethrown. The counter is not reset when the loop continues after a relogin.
        /// </summary>
        internal async Task<ResponseMessage> DoRequest(RequestMessage request)
        {
            var retryCount = 4;
            while (true)
            {
                Console.WriteLine(request.GetApi());

                try
                {
                    var response = await this.SendRequest(request).ConfigureAwait(false);
                    if (response.IsSuccessful())
                    {
                        return response;
                    }
                    var errorCode = response.GetErrorCode();
                    var errorMsg = response.GetErrorMsg();

                    // Login calls are excluded so that a failing login cannot start another login
                    // from inside this loop.
                    if (!request.GetApi().EndsWith(".login", StringComparison.InvariantCultureIgnoreCase) &&
                        errorCode == "USER_SESSION_LOSS")
                    {
                        // A supplied LoginCallback replaces the built-in credential login.
                        if (this.LoginCallback != null)
                        {
                            response = await this.LoginCallback(this, this.cancellationTokenSource.Token).ConfigureAwait(false);
                        }
                        else
                        {
                            response = await this.UserLogin().ConfigureAwait(false);
                        }
                        if (response.IsSuccessful())
                        {
                            continue;
                        }

                        return response;
                    }
                    else
                    {
                        Console.WriteLine($"{errorCode}:{errorMsg}");
                        return response;
                    }
                }
                catch (Exception ex)
                {
                    if (retryCount-- <= 0)
                    {
                        // `throw ex` resets the exception's stack trace to this point.
                        throw ex;
                    }
                    try
                    {
                        // If the client is disposed during the pause, the original exception is
                        // rethrown instead of the cancellation.
                        await Task.Delay(1000, this.cancellationTokenSource.Token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        throw ex;
                    }
                }
            }
        }

        public async Task<ResponseMessage> GetCountryList()
        {
            var request = this.GetDefaultRequest();
            request.SetApi("tuya.m.country.list");
            request.SetApiVersion("1.0");
            var response = await DoRequest(request).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                // The result arrives as a JSON array of objects. Its text is parsed again and
                // expanded so that callers get a list of dictionaries.
                response.SetResult(ExpandJson(JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response.GetResult().ToString())));
            }

            return response;
        }

        /// <summary>
        /// Returns a NoCredentials error response without any network call when no credentials are
        /// set. On success, the sid, uid, ecode and partnerIdentity keys must all be present: a
        /// missing key throws KeyNotFoundException from the dictionary indexer. The session id
        /// stored here is what requestToQueryStr attaches to later requests.
        /// </summary>
        public async Task<ResponseMessage> UserLogin()
        {
            if (this.Credentials == null)
            {
                return ResponseMessage.GetErrorResponse("NoCredentials", "No credentials have been supplied to allow login");
            }
            var response = await this.Credentials.UserLogin(this).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                Dictionary<string, object> responseResult = ExpandJson(
                    JsonConvert.DeserializeObject<Dictionary<string, object>>(
                        response.GetResult().ToString()));
                this.Session = responseResult["sid"].ToString();
                this.Uid = responseResult["uid"].ToString();
                this.Ecode = responseResult["ecode"].ToString();
                this.PartnerIdentity = responseResult["partnerIdentity"].ToString();

                response.SetResult(responseResult);
            }

            return response;
        }

        public async Task<ResponseMessage> RequestPasswordResetCode()
        {
            if (this.Credentials == null)
            {
                return ResponseMessage.GetErrorResponse("NoCredentials", "No credentials have been supplied to allow a password reset code to be sent");
            }

            return await this.Credentials.RequestPasswordResetCode(this).ConfigureAwait(false);
        }

        /// <summary>
        /// After a successful reset, the session is dropped and the stored password is updated
        /// before logout. A later request that hits USER_SESSION_LOSS therefore logs in with the
        /// new password. The result of the logout is not checked.
        /// </summary>
        public async Task<ResponseMessage> PasswordReset(string newPassword, string passwordResetCode)
        {
            if (this.Credentials == null)
            {
                return ResponseMessage.GetErrorResponse("NoCredentials", "No credentials have been supplied to allow a password reset");
            }

            var response = await this.Credentials.PasswordReset(this, newPassword, passwordResetCode).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                this.Session = null;
                this.Uid = null;
                this.Credentials.Password = newPassword;
                await this.Credentials.UserLogout(this).ConfigureAwait(false);
            }

            return response;
        }

        public async Task<ResponseMessage> GetDeviceList()
        {
            var request = this.GetDefaultRequest();
            request.SetApi("tuya.m.device.list");
            request.SetApiVersion("1.0");
            var response = await DoRequest(request).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                response.SetResult(ExpandJson(JsonConvert.DeserializeObject<Dictionary<string, object>>(response.GetResult().ToString())));
            }

            return response;
        }

        public async Task<ResponseMessage> GetDeviceData(string deviceId)
        {
            var request = this.GetDefaultRequest();
            request.SetApi("tuya.m.device.get");
            request.SetApiVersion("2.0");

            var parameters = new Dictionary<string, object>
            {
                {"devId", deviceId }
            };
            request.SetParams(parameters);
            var response = await DoRequest(request).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                response.SetResult(ExpandJson(JsonConvert.DeserializeObject<Dictionary<string, object>>(response.GetResult().ToString())));
            }

            return response;
        }

        /// <summary>
        /// Convenience overload that sends a one-element product id list.
        /// </summary>
        public Task<ResponseMessage> GetDeviceReferenceInfoList(string productId)
        {
            return this.GetDeviceReferenceInfoList(new List<string> { productId});
        }

        public async Task<ResponseMessage> GetDeviceReferenceInfoList(List<String> productIds)
        {
            var request = this.GetDefaultRequest();
            request.SetApi("tuya.m.device.ref.info.list");
            request.SetApiVersion("1.0");

            var parameters = new Dictionary<string, object>
            {
                {"productIds", productIds }
            };
            request.SetParams(parameters);
            var response = await DoRequest(request).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                response.SetResult(ExpandJson(JsonConvert.DeserializeObject<List<Dictionary<string, object>>> (response.GetResult().ToString())));
            }

            return response;
        }

        /// <summary>
        /// On success the result dictionary holds the "token" and "secret" values that both
        /// registration modes read.
        /// </summary>
        private async Task<ResponseMessage> MobileDeviceTokenCreate(string timeZone)
        {
            var request = this.GetDefaultRequest();
            request.SetApi("tuya.m.device.token.create");
            request.SetApiVersion("1.0");

            var parameters = new Dictionary<string, object>
            {
                {"timeZone", timeZone}
            };
            request.SetParams(parameters);
            var response = await DoRequest(request).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                response.SetResult(ExpandJson(JsonConvert.DeserializeObject<Dictionary<string, object>>(response.GetResult().ToString())));
            }

            return response;
        }

        /// <summary>
        /// Returns the devices that have registered so far under the given token, as a list of
        /// dictionaries. WaitForDeviceRegistration compares the length of this list with its own
        /// count.
        /// </summary>
        private async Task<ResponseMessage> MobileDeviceListToken(string token)
        {
            var request = this.GetDefaultRequest();
            request.SetApi("tuya.m.device.list.token");
            request.SetApiVersion("1.0");

            var parameters = new Dictionary<string, object>
            {
                {"token", token}
            };
            request.SetParams(parameters);
            var response = await DoRequest(request).ConfigureAwait(false);
            if (response.IsSuccessful())
            {
                response.SetResult(ExpandJson(JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response.GetResult().ToString())));
            }

            return response;
        }

        /// <summary>
        /// Returns -1 on error or cancellation, otherwise the number of devices found, expecting
        /// one. The network is sampled before and after the user joins the device's access point.
        /// Each WaitForNetworkChange call can then move on by itself once the default address or
        /// gateway differs from that sample.
        /// </summary>
        public async Task<int> DeviceRegisterAccessPointMode(string timeZone, string ssid, string password, CancellationToken cancellationToken)
        {
            var response = await this.MobileDeviceTokenCreate(timeZone).ConfigureAwait(false);
            if (!response.IsSuccessful())
            {
                return -1; // error
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return -1; // cancel
            }
            var resultMap = (Dictionary<string, object>)response.GetResult();
            var token = resultMap["token"].ToString();
            var secret = resultMap["secret"].ToString();

            this.RegistrationLogLine?.Invoke(this, $"Cloud device registration token created successfully");

            // Snapshot of the current local address and gateway, used to detect when the machine
            // joins the device's access point.
            var networkInfo = GetLocalNetworkInformation();

            this.RegistrationLogLine?.Invoke(this, $"Connect to device access point (e.g. SmartLife_XXX) then press [enter] to continue or [x] to cancel");
            if (!await WaitForNetworkChange(networkInfo, cancellationToken).ConfigureAwait(false))
            {
                return -1; // cancel
            }
            // Taken while connected to the device, so the next wait can detect the move back to
            // the home network.
            var deviceNetwork = GetLocalNetworkInformation();

            var tuyaRegistration = new TuyaWifiRegistration();
            tuyaRegistration.RegistrationLogLine += TuyaWifiRegistration_RegistrationLogLine;
            var sendStatus = await tuyaRegistration.RegisterWifi(
                this.RegionCode, token, secret, ssid, password, cancellationToken).ConfigureAwait(false);
            this.RegistrationLogLine?.Invoke(this, $"RegisterWifi send status={sendStatus}");
            this.RegistrationLogLine?.Invoke(this, $"Connect to '{ssid}' then press [enter] to continue or [x] to cancel");
            if (!await WaitForNetworkChange(deviceNetwork, cancellationToken).ConfigureAwait(false))
            {
                return -1; // cancel
            }

            return await WaitForDeviceRegistration(token, 1, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike access point mode, this asks for no network switch: the credentials are broadcast
        /// and, after a fixed 15 second pause, the cloud is polled for up to countExpected devices.
        /// Returns -1 if token creation fails or the pause is cancelled.
        /// </summary>
        public async Task<int> DeviceRegisterSmartLinkMode(string timeZone, string ssid, string password, int countExpected, CancellationToken cancellationToken)
        {
            var response = await this.MobileDeviceTokenCreate(timeZone).ConfigureAwait(false);
            if (!response.IsSuccessful())
            {
                return -1;
            }
            var resultMap = (Dictionary<string, object>)response.GetResult();
            var token = resultMap["token"].ToString();
            var secret = resultMap["secret"].ToString();

            this.RegistrationLogLine?.Invoke(this, $"Cloud device registration token created successfully");

            var tuyaRegistration = new TuyaWifiRegistration();
            tuyaRegistration.RegistrationLogLine += TuyaWifiRegistration_RegistrationLogLine;
            // This call is not awaited, so the method moves straight on to the 15 second pause.
            tuyaRegistration.RegisterSmartLink(
                this.RegionCode, token, secret, ssid, password, cancellationToken);

            try
            {
                await Task.Delay(15000, cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return -1;
            }
            return await WaitForDeviceRegistration(token, countExpected, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Forwards log lines from TuyaWifiRegistration, keeping that object as the sender.
        /// </summary>
        private void TuyaWifiRegistration_RegistrationLogLine(object sender, string logLine)
        {
            this.RegistrationLogLine?.Invoke(sender, logLine);
        }

        public event System.EventHandler<string> RegistrationLogLine;
        /// <summary>
        /// Item1 is the newly found device id. Item2 is a copy of the ids found before it, so
        /// handlers can change it without affecting the loop.
        /// </summary>
        public event System.EventHandler<Tuple<string, ISet<String>>> RegistrationEvent;

        /// <summary>
        /// Polls the device list for the token and returns how many devices were seen, or -1 if a
        /// cloud call fails. Because &amp;&amp; binds tighter than ||, the loop runs while it is
        /// not cancelled, under 180 seconds old and with no key waiting. It also runs whenever a
        /// key is waiting that is not X; that key is consumed, and this holds even after the
        /// timeout or a cancellation. Pressing X ends the wait. For example, with countExpected 2,
        /// a first poll listing one device raises one event with an empty set and keeps polling.
        /// Further polls that still list one device wait 8 seconds each.
        /// </summary>
        private async Task<int> WaitForDeviceRegistration(string token, int countExpected, CancellationToken cancellationToken)
        {
            this.RegistrationLogLine?.Invoke(this, $"Waiting for up to three minutes for devices to register with Tuya cloud.");
            var utcStart = DateTime.UtcNow;
            var alreadyFoundDevices = new HashSet<String>();
            while (!cancellationToken.IsCancellationRequested &&
                    (
                        // wait 3 minutes
                        Math.Abs((System.DateTime.UtcNow - utcStart).TotalSeconds) < 180 &&
                        // until a keypress
                        !Console.KeyAvailable
                    ) ||
                    // or x keypress
                    (Console.KeyAvailable && Console.ReadKey(true).Key != ConsoleKey.X))
            {
                var response = await this.MobileDeviceListToken(token).ConfigureAwait(false);
                if (!response.IsSuccessful())
                {
                    return -1; // error
                }
                if (cancellationToken.IsCancellationRequested)
                {
                    return alreadyFoundDevices.Count; // cancel
                }
                var resultMapList = (List<Dictionary<string, object>>)response.GetResult();
                // A list no longer than the set of found devices is taken to mean nothing new has
                // registered.
                if (resultMapList.Count <= alreadyFoundDevices.Count)
                {
                    this.RegistrationLogLine?.Invoke(this, alreadyFoundDevices.Count < 1 ?
                        "No device registered yet" : "Waiting for additional devices to register");

                    // wait for next list token
                    // or to break
                    try
                    {
                        await Task.Delay(8000, cancellationToken).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }
                else
                {
                    foreach (var resultMap in resultMapList)
                    {
                        var devId = resultMap["id"].ToString();
                        if (!alreadyFoundDevices.Contains(devId))
                        {
                            // The event is raised before the id is added, so the set it carries
                            // never contains the device being announced.
                            this.RegistrationEvent?.Invoke(this, new Tuple<string, ISet<string>>(
                                devId, new HashSet<string>(alreadyFoundDevices)));
                            alreadyFoundDevices.Add(devId);

                            var productId = resultMap["productId"].ToString();
                            var verSw = resultMap["verSw"].ToString();

                            this.RegistrationLogLine?.Invoke(this, $"Device registration successful.  DevId={devId}, ProductId={productId}, SofwareVersion={verSw}");

                            response = await this.GetDeviceData(devId).ConfigureAwait(false);

                            if (!response.IsSuccessful())
                            {
                                return -1; // error
                            }
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return alreadyFoundDevices.Count; // cancel
                            }
                            var deviceResultMap = (Dictionary<string, object>)response.GetResult();
                            this.RegistrationLogLine?.Invoke(this, $"Device name={deviceResultMap["name"]}");
                        }
                    }

                    // Checked only after a poll that found new devices. A countExpected of 1 stops
                    // at the first one.
                    if (alreadyFoundDevices.Count >= countExpected)
                    {
                        break;
                    }
                }
            }

            this.RegistrationLogLine?.Invoke(this, Environment.NewLine);
            return alreadyFoundDevices.Count;
        }

        /// <summary>
        /// Item1 is the local IPv4 address and Item2 the gateway of the default interface. Either
        /// can be null, which WaitForNetworkChange treats as no change.
        /// </summary>
        private Tuple<System.Net.IPAddress, System.Net.IPAddress> GetLocalNetworkInformation()
        {
            var networkInterface = Util.NetworkInterfaces.GetDefaultInterface();
            var localIpv4 = Util.NetworkInterfaces.GetDefaultIPV4Address(networkInterface);
            var gatewayIpv4 = Util.NetworkInterfaces.GetDefaultIPV4Gateway(networkInterface);
            return new Tuple<System.Net.IPAddress, System.Net.IPAddress>(localIpv4, gatewayIpv4);
        }

        /// <summary>
        /// Returns true when Enter is pressed or the network differs from currentNetwork, and false
        /// on X or cancellation. It checks the keyboard and the network every 100 ms; keys other
        /// than Enter and X are read and ignored. A change counts only when both new values are
        /// non-null, so a moment with no address does not end the wait. After a detected change it
        /// pauses two seconds before returning.
        /// </summary>
        private async Task<bool> WaitForNetworkChange(
            Tuple<System.Net.IPAddress, System.Net.IPAddress> currentNetwork, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // x to cancel, enter to continue
                    if (System.Console.KeyAvailable)
                    {
                        var key = System.Console.ReadKey(true).Key;
                        if (key == ConsoleKey.X)
                        {
                            return false;
                        }
                        if (key == ConsoleKey.Enter)
                        {
                            return true;
                        }
                    }
                    var localNetworkInformation = this.GetLocalNetworkInformation();
                    if (localNetworkInformation.Item1 != null && localNetworkInformation.Item2 != null &&
                       (!localNetworkInformation.Item1.Equals(currentNetwork.Item1) ||
                        !localNetworkInformation.Item2.Equals(currentNetwork.Item2)))
                    {
                        this.RegistrationLogLine?.Invoke(this, $"Network change detected.  Auto continuing...");
                        await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
                        return true;
                    }
                    await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Expands each dictionary in place and returns the same list instance.
        /// </summary>
        internal static List<Dictionary<string, object>> ExpandJson(List<Dictionary<string, object>> jsonList)
        {
            foreach (var json in jsonList)
            {
                ExpandJson(json);
            }
            return jsonList;
        }

        /// <summary>
        /// Changes the dictionary in place and returns it. Values whose text starts with '[' or '{'
        /// are parsed and replaced, recursively. The keys are copied to a list first because
        /// assigning to the dictionary during enumeration of its Keys collection would throw. Null
        /// values are skipped.
        /// </summary>
        internal static Dictionary<string, object> ExpandJson(Dictionary<string, object> jsonDictionary)
        {
            foreach (var key in new List<string>(jsonDictionary.Keys))
            {
                var value = jsonDictionary[key];
                if (value != null)
                {
                    var valueStr = value.ToString();
                    // Values are checked through their string form, so a string value that merely
                    // starts with a bracket or brace is also tried as JSON; if it is not valid, it
                    // stays the string it was.
                    try
                    {
                        // For example, `[{"id":1}]` has a colon outside quotes and becomes a list
                        // of expanded dictionaries, while `[1,"a:b"]` has its colon only inside
                        // quotes and becomes a plain list of objects.
                        if (valueStr.StartsWith("[", StringComparison.InvariantCulture))
                        {
                            // List<Map> if str contains :{}  otherwise List<Object>
                            if (StringContainsCharacterOutsideOfQuotes(valueStr, ':'))
                            {
                                jsonDictionary[key] = ExpandJson(
                                    JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(valueStr));
                            }
                            else
                            {
                                jsonDictionary[key] =
                                    JsonConvert.DeserializeObject<List<object>>(valueStr);
                            }
                        }
                        else if (valueStr.StartsWith("{", StringComparison.InvariantCulture))
                        {
                            jsonDictionary[key] = ExpandJson(
                                JsonConvert.DeserializeObject<Dictionary<string, object>>(valueStr));
                        }
                    }
                    catch (JsonException)
                    {
                        // a plain string
                    }
                }
            }
            return jsonDictionary;
        }

        /// <summary>
        /// Each double quote flips the inside-quotes state, so a match counts only while an even
        /// number of quotes has been seen. For example, with match ':' the text `"a:b"` returns
        /// false and `{"a":1}` returns true.
        /// </summary>
        private static bool StringContainsCharacterOutsideOfQuotes(string value, char match)
        {
            var quoteFound = false;
            foreach (var current in value)
            {
                if (current == match && !quoteFound)
                {
                    return true;
                }

                if (current == '\"')
                {
                    quoteFound = !quoteFound;
                }
            }
            return false;
        }

        /// <summary>
        /// The request type selects the endpoint URL and the HttpClient; Unknown is rejected here,
        /// before the map lookup. Requests without post data are sent as GET. Otherwise the data
        /// goes as a form field named postData. Exceptions from sending propagate to DoRequest's
        /// retry loop. Failures while reading the reply become an Exception error response, except
        /// cancellations. The HTTP response is disposed in every case once handled.
        /// </summary>
        public async Task<ResponseMessage> SendRequest(RequestMessage request)
        {
            if (request.GetRequestType() == RequestMessage.RequestType.Unknown)
            {
                return ResponseMessage.GetErrorResponse("LibraryError", "Unknown or unsupported API call");
            }
            KeyValuePair<string, HttpClient> kvp = this.RequestToUriMap[request.GetRequestType()];
            // Building the query string also sets the client id and session on the request and
            // computes the signature.
            var url = kvp.Key + "?" + this.requestToQueryStr(request);
            var postData = request.GetPostData();
            HttpResponseMessage response = null;
            if (string.IsNullOrEmpty(postData))
            {
                response = await kvp.Value.GetAsync(url, request.GetCancellationToken()).ConfigureAwait(false);
            }
            else
            {
                var postContent = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string> ("postData", postData)
                });
                response = await kvp.Value.PostAsync(url, postContent, request.GetCancellationToken()).ConfigureAwait(false);
            }

            try
            {
                return await this.HandleResponse(request, response).ConfigureAwait(false);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                return ResponseMessage.GetErrorResponse("Exception", ex.Message);
            }
            finally
            {
                response.Dispose();
            }
        }

        /// <summary>
        /// A non-2xx status becomes an HttpError response such as "500 Internal Server Error",
        /// without reading the body. Otherwise the body's "success" value decides between returning
        /// "result" and returning errorCode and errorMsg. Parse failures and missing keys become
        /// InvalidResponse. Cancellation is let through so that callers can stop.
        /// </summary>
        public async Task<ResponseMessage> HandleResponse(RequestMessage request, HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                return ResponseMessage.GetErrorResponse("HttpError", $"{(int)response.StatusCode} {response.ReasonPhrase}");
            }
            try
            {
                // WithCancellation lets the client's token stop the wait for the body. The
                // following line makes sure a cancellation that happens just then is still raised.
                var messageContent = await response.Content.ReadAsStringAsync().WithCancellation(request.GetCancellationToken()).ConfigureAwait(false);
                request.GetCancellationToken().ThrowIfCancellationRequested();
                Dictionary<string, object> responseData = null;
                var api = request.GetApi();
                if (api == "tuya.cloud.user.list")
                {
                    responseData = JsonConvert.DeserializeObject<Dictionary<string, object>>(messageContent);
                }
                else
                {
                    responseData = JsonConvert.DeserializeObject<Dictionary<string, object>>(messageContent);
                }
                var returnVal = new ResponseMessage(messageContent);
                // The response must contain "success"; on failure it must also contain errorMsg
                // and errorCode, or the exception path returns an error response.
                if (bool.Parse(responseData["success"].ToString()))
                {
                    returnVal.SetSuccess(true);
                    returnVal.SetResult(responseData["result"]);
                }
                else
                {
                    returnVal.SetSuccess(false);
                    returnVal.SetErrorMsg(responseData["errorMsg"].ToString());
                    returnVal.SetErrorCode(responseData["errorCode"].ToString());
                }

                return returnVal;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                Console.WriteLine("HandleResponse exception: " + ex.Message);

                return ResponseMessage.GetErrorResponse("InvalidResponse", ex.Message);
            }
        }

        /// <summary>
        /// The client id and session are written into the request before GetSign is called, so the
        /// signature is computed from a request that already holds them. The parameters are emitted
        /// in the fixed order below. Entries that are null or whitespace are left out: before
        /// login, for example, no sid parameter appears.
        /// </summary>
        private string requestToQueryStr(RequestMessage request)
        {
            request.SetClientId(this.AccessId);

            if (!string.IsNullOrWhiteSpace(this.Session))
            {
                request.SetSession(this.Session);
            }

            OrderedDictionary orderedDictionary = new OrderedDictionary();
            orderedDictionary.Add("a", request.GetApi());
            orderedDictionary.Add("time", request.GetTime());
            orderedDictionary.Add("sid", request.GetSession());
            orderedDictionary.Add("lang", request.GetLang());
            orderedDictionary.Add("v", request.GetApiVersion());
            orderedDictionary.Add("os", request.GetOs());
            orderedDictionary.Add("deviceId", request.GetDeviceid());
            orderedDictionary.Add("ttid", request.GetTtid());
            orderedDictionary.Add("appVersion", request.GetAppVersion());
            orderedDictionary.Add("clientId", request.GetClientId());
            // The signature is added after the other fields and computed from the request together
            // with the access key and key type.
            orderedDictionary.Add("sign", AtopThirdCloudMobileSignUtil.GetSign(request, this.AccessKey, this.AccessKeyType));
            orderedDictionary.Add("uuid", request.GetUuid());

            var queryString = new StringBuilder();
            foreach (DictionaryEntry entry in orderedDictionary)
            {
                if (entry.Value != null && !string.IsNullOrWhiteSpace(entry.Value.ToString()))
                {
                    if (queryString.Length > 0)
                    {
                        queryString.Append('&');
                    }
                    // Keys and values are URL-encoded separately, so '&' or '=' inside a value
                    // cannot split a parameter.
                    queryString.Append(System.Web.HttpUtility.UrlEncode(entry.Key.ToString())).Append('=').Append(System.Web.HttpUtility.UrlEncode(entry.Value.ToString()));
                }
            }

            return queryString.ToString();
        }
    }
}
