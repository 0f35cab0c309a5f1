using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Winstaller.Core.Services
{
    /// <summary>
    /// Raised when JSON text cannot be read; the message keeps the reader's line and position.
    /// </summary>
    public class JsonParseException : Exception
    {
        public JsonParseException(string message, Exception? inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// The one JSON setting used everywhere: camelCase names, indented, nulls left out.
    /// </summary>
    public static class JsonHelper
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            // Dictionary keys (resource names, translation keys, step properties) stay as written.
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public static T? Deserialize<T>(string json) where T : class
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json, Settings);
            }
            catch (JsonReaderException ex)
            {
                throw new JsonParseException("Invalid JSON: " + ex.Message, ex);
            }
            catch (JsonSerializationException ex)
            {
                throw new JsonParseException("Invalid JSON: " + ex.Message, ex);
            }
        }
    }
}
