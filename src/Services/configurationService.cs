/*
 * Exposes appSettings from the exe config as static properties that are read fresh on each access,
 * and parses a variantTypes list into selectable options. Reads never throw: a missing key or a
 * failed read gives an empty string. Only the variant type is written back, through WriteSetting,
 * which saves the config and refreshes the section so that later reads see the new value. The
 * variant option list is parsed once from the config file and cached for the life of the process.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Xml.Linq;

namespace Services
{
    public static class ConfigurationService
    {
        /// <summary>
        /// Filled on the first call to EnabledVariantTypes. It stays cached even when parsing
        /// failed and left it empty.
        /// </summary>
        private static VariantOption[] _variantTypes;

        public static string MachineToken => ReadSetting("machineToken");

        public static string ApiEndpoint => ReadSetting("apiEndpoint");

        public static string RipServerUri => ReadSetting("ripServerUri");

        public static string RipServerHotFolderPath => ReadSetting("ripServerHotFolderPath");

        public static string PrinterHotFolderPath => ReadSetting("printerHotFolderPath");

        public static string TempHotFolderPath => ReadSetting("tempHotFolderPath");

        public static string CutFileOutputPath => ReadSetting("cutFileOutPath");

        /// <summary>
        /// Only the text "true", in any case, turns this on; a missing or any other value means
        /// false.
        /// </summary>
        public static bool DevMode => (ConfigurationManager.AppSettings["devMode"] ?? "")
            .Equals("true", StringComparison.InvariantCultureIgnoreCase);

        public static bool DeleteFromCutQueue => (ConfigurationManager.AppSettings["deleteFromCutQueue"] ?? "")
            .Equals("true", StringComparison.InvariantCultureIgnoreCase);

        public static string JobQueryTimeInterval => ReadSetting("jobQueryTimeInterval");

        public static string JobFailTimeout => ReadSetting("jobFailTimeout");

        public static string FileCheckInterval => ReadSetting("fileCheckInterval");

        public static string NestType => ReadSetting("nestType");

        public static string RollWidth => ReadSetting("rollWidth");

        public static string ImageMargin => ReadSetting("imageMargin");

        public static string QRCodePlacement => ReadSetting("qrCodePlacement");

        public static string QRCodeHeight => ReadSetting("qrCodeHeight");

        public static string QRCodeMargin => ReadSetting("qrCodeMargin");

        public static string QRCodeXPosition => ReadSetting("qrCodeXPosition");

        public static string CutterPrintUnit => ReadSetting("cutterPrintUnit");

        public static string StorageLocation => ReadSetting("storageLocation");

        public static string BucketName => ReadSetting("bucketName");

        public static string BucketRegion => ReadSetting("bucketRegion");

        public static string BucketAccessKey => ReadSetting("bucketAccessKey");

        public static string BucketSecretToken => ReadSetting("bucketSecretToken");

        public static string BucketUploadPrefix => ReadSetting("bucketUploadPrefix");

        /// <summary>
        /// The default is inverted: this is on unless the setting says "false", so an absent key
        /// turns chunked printing on.
        /// </summary>
        public static bool ChunkedPrinting => !ReadSetting("chunkedPrinting")
            .Equals("false", StringComparison.InvariantCultureIgnoreCase);

        public static string VariantType
        {
            get => ReadSetting("variantType");
            // Null is stored as an empty string, which matches the value of the fallback Legacy
            // option.
            set => WriteSetting("variantType", value ?? "");
        }

        public static VariantOption[] EnabledVariantTypes()
        {
            if (_variantTypes == null)
            {
                // The config file is loaded as raw XML, and any load or parse error caches an
                // empty array instead of failing.
                var configPath = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                try
                {
                    _variantTypes = ParseVariantTypes(XDocument.Load(configPath));
                }
                catch (Exception)
                {
                    _variantTypes = new VariantOption[0];
                }
            }
            var enabled = _variantTypes.Where(v => v.Enabled).ToArray();
            // When no option is enabled, a single Legacy option with an empty value is returned,
            // so this method never returns an empty array.
            return enabled.Length > 0
                ? enabled
                : new[] { new VariantOption { Display = "Legacy", Value = "", Enabled = true } };
        }

        /// <summary>
        /// Each add element under a variantTypes element becomes one option. A missing enabled
        /// attribute counts as enabled, only "false" disables, and entries without a name are
        /// dropped. For example, &lt;add name="A" value=" x " /&gt; gives Display "A", Value "x"
        /// and Enabled true.
        /// </summary>
        public static VariantOption[] ParseVariantTypes(XDocument config) =>
            config.Descendants("variantTypes").Elements("add")
                .Select(e => new VariantOption
                {
                    Display = (string)e.Attribute("name"),
                    Value = ((string)e.Attribute("value") ?? "").Trim(),
                    Enabled = !"false".Equals(((string)e.Attribute("enabled") ?? "").Trim(), StringComparison.OrdinalIgnoreCase),
                })
                .Where(v => !string.IsNullOrWhiteSpace(v.Display))
                .ToArray();

        public class VariantOption
        {
            public string Display { get; set; }
            public string Value { get; set; }
            public bool Enabled { get; set; }
        }

        /// <summary>
        /// Any exception, such as one from a malformed config, becomes an empty string. Numeric
        /// settings then fail later, when they are converted.
        /// </summary>
        private static string ReadSetting(string key)
        {
            try
            {
                return ConfigurationManager.AppSettings[key] ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Adds the key when it is absent and otherwise overwrites it. Every error, such as one
        /// from a read-only config file, is ignored, and the old value stays in place.
        /// </summary>
        private static void WriteSetting(string key, string value)
        {
            try
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = config.AppSettings.Settings;
                if (settings[key] == null)
                    settings.Add(key, value);
                else
                    settings[key].Value = value;
                config.Save(ConfigurationSaveMode.Modified);
                // Without this refresh, ConfigurationManager would keep returning its cached old
                // value.
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch
            {
            }
        }
    }
}
