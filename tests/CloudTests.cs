using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TuyaSmart.Cloud.Model;
using Xunit;

namespace TuyaSmart.Tests
{
    [Collection("StandIn")]
    public class CloudTests
    {
        private readonly StandInFixture fixture;

        public CloudTests(StandInFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task Login_then_device_list_one_device_and_product_schema()
        {
            using var client = StandInFixture.NewClient();
            // The login result is asserted, so a failed login stops the test before the casts
            // below can fail in a less clear way.
            Assert.True((await client.UserLogin()).IsSuccessful());

            var list = await client.GetDeviceList();
            // Results come back as nested Dictionary and List objects, so each level is cast by
            // hand; the ids are sorted before comparing, so the order the cloud lists them in does
            // not matter.
            var devices = (List<Dictionary<string, object>>)((Dictionary<string, object>)list.GetResult())["devices"];
            Assert.Equal(new[] { "bulb0000000000000001", "plug0000000000000001" }, devices.Select(d => d["devId"].ToString()).OrderBy(id => id));

            var device = (Dictionary<string, object>)(await client.GetDeviceData("plug0000000000000001")).GetResult();
            Assert.Equal("Desk plug", device["name"]);

            // Product info is looked up by product id and comes back as a list; Single also checks
            // that exactly one product matches, and its schema sits under schemaInfo.schema.
            var products = (List<Dictionary<string, object>>)(await client.GetDeviceReferenceInfoList("bulbproduct00001")).GetResult();
            var schema = (List<Dictionary<string, object>>)((Dictionary<string, object>)products.Single()["schemaInfo"])["schema"];
            Assert.Contains(schema, entry => entry["code"].ToString() == "work_mode");
        }

        [Fact]
        public async Task Country_list()
        {
            using var client = StandInFixture.NewClient();
            var response = await client.GetCountryList();
            Assert.True(response.IsSuccessful());
            Assert.Contains((List<Dictionary<string, object>>)response.GetResult(), country => country["abbr"].ToString() == "GB");
        }

        [Fact]
        public async Task Reset_code_then_password_reset_then_login_with_the_new_password()
        {
            // Uses an account apart from the default one, with country code 44, so changing its
            // password cannot break the logins of other tests.
            using var client = StandInFixture.NewClient("other@example.com", "old-password", "44");
            Assert.True((await client.RequestPasswordResetCode()).IsSuccessful());
            // A wrong code is refused, and the real code read next is still accepted.
            Assert.False((await client.PasswordReset("new-password", "wrong")).IsSuccessful());
            // The cloud records the code it would have mailed, so the test can read it without an
            // inbox.
            var code = fixture.StandIn.Cloud.MailedResetCode("other@example.com");
            Assert.True((await client.PasswordReset("new-password", code)).IsSuccessful());

            using var newClient = StandInFixture.NewClient("other@example.com", "new-password", "44");
            Assert.True((await newClient.UserLogin()).IsSuccessful());
            using var oldClient = StandInFixture.NewClient("other@example.com", "old-password", "44");
            // Once the reset has gone through, the old password gives USER_PASSWD_WRONG.
            Assert.Equal("USER_PASSWD_WRONG", (await oldClient.UserLogin()).GetErrorCode());
        }

        [Fact]
        public async Task A_lost_session_is_answered_by_a_new_login()
        {
            using var client = StandInFixture.NewClient();
            await client.UserLogin();
            var session = client.Session;
            // Logging out through the client's credentials ends the session on the cloud side,
            // while the client still holds the old session value.
            await client.Credentials.UserLogout(client);

            Assert.True((await client.GetDeviceList()).IsSuccessful());
            // The call succeeded and the session changed, which shows that the client logged in
            // again by itself.
            Assert.NotEqual(session, client.Session);
        }

        [Fact]
        public async Task Wrong_password_bad_signature_and_unknown_api_come_back_as_failures()
        {
            using var wrongPassword = StandInFixture.NewClient(password: "wrong");
            Assert.Equal("USER_PASSWD_WRONG", (await wrongPassword.UserLogin()).GetErrorCode());
            // The lost session leads to a new login, whose failure comes back.
            Assert.Equal("USER_PASSWD_WRONG", (await wrongPassword.GetDeviceList()).GetErrorCode());

            using var wrongKey = StandInFixture.NewClient(accessKey: "not-the-key");
            // A wrong access key makes the request signature fail, even on an API that needs no
            // login.
            Assert.Equal("SIGN_INVALID", (await wrongKey.GetCountryList()).GetErrorCode());

            var request = wrongKey.GetDefaultRequest();
            request.SetApi("some.other.api");
            // An API name that the cloud does not serve comes back as a LibraryError answer rather
            // than as an exception.
            Assert.Equal("LibraryError", (await wrongKey.SendRequest(request)).GetErrorCode());
        }

        [Fact]
        public async Task HandleResponse_returns_an_error_for_a_bad_status_or_unreadable_json()
        {
            using var client = StandInFixture.NewClient();
            var request = new RequestMessage(CancellationToken.None);

            // A 502 with no body maps to the HttpError code.
            var badStatus = await client.HandleResponse(request, new HttpResponseMessage(HttpStatusCode.BadGateway));
            Assert.False(badStatus.IsSuccessful());
            Assert.Equal("HttpError", badStatus.GetErrorCode());

            // A 200 whose body is not JSON is still a failure; the code it gets is not checked.
            var unreadable = await client.HandleResponse(request, new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>") });
            Assert.False(unreadable.IsSuccessful());

            // A cancelled request is not turned into an error answer.
            var cancelled = new RequestMessage(new CancellationToken(true));
            // The token is already cancelled, so even a successful body ends in an
            // OperationCanceledException. ThrowsAnyAsync also accepts derived types such as
            // TaskCanceledException.
            await Assert.ThrowsAnyAsync<System.OperationCanceledException>(() =>
                client.HandleResponse(cancelled, new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"success\": true}") }));
        }
    }
}
