using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace BelbeRa
{
    public static class Json
    {
        static readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static Dictionary<string, object> Map(params object[] pairs)
        {
            var map = new Dictionary<string, object>();
            for (int index = 0; index + 1 < pairs.Length; index += 2) map[(string)pairs[index]] = pairs[index + 1];
            return map;
        }

        public static string S(Dictionary<string, object> m, string key, string fallback = "") { object value; return m.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : fallback; }
        public static long N(Dictionary<string, object> m, string key, long fallback = 0) { object value; try { return m.TryGetValue(key, out value) && value != null ? Convert.ToInt64(value) : fallback; } catch (FormatException) { return fallback; } }
        public static bool B(Dictionary<string, object> m, string key, bool fallback = false) { object value; return m.TryGetValue(key, out value) && value is bool ? (bool)value : fallback; }
        public static string Encode(object value) { return serializer.Serialize(value); }
        /// <summary>
        /// Objects come back as Dictionary and arrays as object[]; anything that is not a JSON
        /// object throws.
        /// </summary>
        public static Dictionary<string, object> Decode(string text) { var map = serializer.DeserializeObject(text) as Dictionary<string, object>; if (map == null) throw new FormatException("JSON nesnesi bekleniyordu."); return map; }
    }

    public static class Crypto
    {
        public static string B64(byte[] data) { return Convert.ToBase64String(data); }
        public static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant(); }
        public static byte[] Random(int count) { var data = new byte[count]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(data); return data; }
    }
}
