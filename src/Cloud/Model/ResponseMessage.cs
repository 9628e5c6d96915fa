using Newtonsoft.Json.Linq;

namespace TuyaSmart.Cloud.Model
{
    /// <summary>The answer to a cloud call: the raw JSON, success flag, result or error.</summary>
    public class ResponseMessage
    {
        private readonly string rawJson;
        private bool success;
        private object result;
        private string errorCode;
        private string errorMsg;

        public ResponseMessage(string rawJson)
        {
            this.rawJson = rawJson;
        }

        public static ResponseMessage GetErrorResponse(string errorCode, string errorMsg)
        {
            var response = new ResponseMessage(null);
            response.SetSuccess(false);
            response.SetErrorCode(errorCode);
            response.SetErrorMsg(errorMsg);
            return response;
        }

        /// <summary>The JSON of the result (what TuyaDevices.SyncDevices(string) reads), or the whole answer when it has none.</summary>
        public string GetRawJson() => rawJson == null ? null : JObject.Parse(rawJson)["result"]?.ToString() ?? rawJson;

        public bool IsSuccessful() => success;
        public void SetSuccess(bool success) => this.success = success;

        public object GetResult() => result;
        public void SetResult(object result) => this.result = result;

        public string GetErrorCode() => errorCode;
        public void SetErrorCode(string errorCode) => this.errorCode = errorCode;

        public string GetErrorMsg() => errorMsg;
        public void SetErrorMsg(string errorMsg) => this.errorMsg = errorMsg;
    }
}
