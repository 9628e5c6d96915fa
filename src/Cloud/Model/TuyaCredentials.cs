/*
 * Holds the account's email, password and country code and builds the account calls from them.
 * Each call goes through Send, which takes the client's default request, sets the API name,
 * version "1.0" and the parameters, and passes it to the client's DoRequest.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TuyaSmart.Cloud.Model
{
    /// <summary>The account a TuyaClient logs in with; handed in by the library's caller.</summary>
    public class TuyaCredentials
    {
        public TuyaCredentials(string email, string password, string countryCode)
        {
            Email = email;
            Password = password;
            CountryCode = countryCode;
        }

        public string Email { get; }

        /// <summary>
        /// Password is the only settable field; UserLogin reads it at call time, so a changed value
        /// is sent on the next login.
        /// </summary>
        public string Password { get; set; }

        public string CountryCode { get; }

        /// <summary>
        /// The account id is just the email, with no separate identifier.
        /// </summary>
        public string AccountId => Email;

        internal Task<ResponseMessage> UserLogin(TuyaClient client)
        {
            return Send(client, "tuya.m.user.email.password.login", new Dictionary<string, object>
            {
                { "countryCode", CountryCode }, { "email", Email }, { "passwd", Password }
            });
        }

        internal Task<ResponseMessage> RequestPasswordResetCode(TuyaClient client)
        {
            return Send(client, "tuya.m.user.email.password.reset.code", new Dictionary<string, object>
            {
                { "countryCode", CountryCode }, { "email", Email }
            });
        }

        /// <summary>
        /// The new password only goes into the request; the Password property keeps its old value
        /// after this call.
        /// </summary>
        internal Task<ResponseMessage> PasswordReset(TuyaClient client, string newPassword, string passwordResetCode)
        {
            return Send(client, "tuya.m.user.email.password.reset", new Dictionary<string, object>
            {
                { "countryCode", CountryCode }, { "email", Email }, { "passwd", newPassword }, { "code", passwordResetCode }
            });
        }

        internal Task<ResponseMessage> UserLogout(TuyaClient client)
        {
            // With null parameters GetPostData returns null, so this request carries no post data.
            return Send(client, "tuya.m.user.logout", null);
        }

        private static Task<ResponseMessage> Send(TuyaClient client, string api, Dictionary<string, object> parameters)
        {
            var request = client.GetDefaultRequest();
            request.SetApi(api);
            request.SetApiVersion("1.0");
            request.SetParams(parameters);
            return client.DoRequest(request);
        }
    }
}
