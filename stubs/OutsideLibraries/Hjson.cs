// Stand-in for the Hjson library (not served by any package registry): Load reads the text and
// hands the parsing to Newtonsoft.Json, which accepts comments and unquoted names.
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Hjson
{
    public class JsonValue
    {
        private readonly JToken token;

        internal JsonValue(JToken token)
        {
            this.token = token;
        }

        /// <summary>The value as JSON text.</summary>
        public override string ToString()
        {
            return token.ToString(Formatting.None);
        }
    }

    public static class HjsonValue
    {
        public static JsonValue Load(Stream stream)
        {
            using (var reader = new JsonTextReader(new StreamReader(stream)))
                return new JsonValue(JToken.ReadFrom(reader, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore }));
        }
    }
}
