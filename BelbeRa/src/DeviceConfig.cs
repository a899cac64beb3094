using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace BelbeRa
{
    /// <summary>
    /// Settings of one profile ("" is the default), kept as JSON under the user's application data.
    /// </summary>
    public sealed class DeviceConfig
    {
        public readonly string File;
        public readonly Dictionary<string, object> Values;
        public string Id { get { return Json.S(Values, "id"); } }

        public DeviceConfig(string profile)
        {
            File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelbeRa", (profile == "" ? "config" : "config-" + profile) + ".json");
            Values = System.IO.File.Exists(File) ? Json.Decode(System.IO.File.ReadAllText(File)) : new Dictionary<string, object>();
            // The ID is made once, nine digits from the random source, and kept from then on.
            if (Id == "") { Values["id"] = (100000000 + BitConverter.ToUInt32(Crypto.Random(4), 0) % 900000000).ToString(); Save(); }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            System.IO.File.WriteAllText(File, Json.Encode(Values));
        }
    }

    public static class AccessPolicy
    {
        public const string Scheme = "belbera://";

        /// <summary>
        /// Keeps an automatic key that is already there; a manually set password is replaced by a
        /// new random key. Returns the link that "Yapıştır ve bağlan" reads.
        /// </summary>
        public static string Automatic(DeviceConfig config, bool consent)
        {
            if (!consent) throw new InvalidOperationException("Devam etmek için izin kutusunu işaretleyin.");
            if (!Json.B(config.Values, "automaticKey") || Json.S(config.Values, "accessKey") == "") { config.Values["accessKey"] = Crypto.Hex(Crypto.Random(24)); config.Values["automaticKey"] = true; }
            config.Values["combinedAccess"] = true;
            config.Save();
            return Scheme + config.Id + "/" + Json.S(config.Values, "accessKey");
        }

        public static void Revoke(DeviceConfig config)
        {
            config.Values.Remove("accessKey"); config.Values.Remove("automaticKey");
            config.Values["combinedAccess"] = false;
            config.Save();
        }
    }

    public static class BrandLinks
    {
        public static void OpenWebsite() { Process.Start("https://www.yusufiletisim.example"); }
    }
}
