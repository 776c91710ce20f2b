using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace CalreLio.Service
{
    // One field of a one-line JSON request; a missing field, or a line that is no JSON object,
    // reads as null or 0.
    internal static class Json
    {
        public static string Str(string line, string key)
        {
            return Field(line, key) as string;
        }

        public static double Num(string line, string key)
        {
            var value = Field(line, key);
            return value is string || value is bool || !(value is IConvertible) ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        // A JSON string literal, for the replies.
        public static string Quote(string value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }

        private static object Field(string line, string key)
        {
            try
            {
                return new JavaScriptSerializer().DeserializeObject(line) is Dictionary<string, object> fields && fields.TryGetValue(key, out var value) ? value : null;
            }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }
    }
}
