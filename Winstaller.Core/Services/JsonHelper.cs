using System;

namespace Winstaller.Core.Services
{
    public class JsonParseException : Exception
    {
        public JsonParseException(string message, Exception? inner = null) : base(message, inner) { }
    }

    public static class JsonHelper
    {
        public static string Serialize(object value) { throw new NotImplementedException(); }
        public static T? Deserialize<T>(string json) where T : class { throw new NotImplementedException(); }
    }
}
