using System.Configuration;
using System.Reflection;
using Xunit;

// The tests share one config file and one order server, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Turbine_Printer.Tests
{
    static class Settings
    {
        /// <summary>Changes one appSettings key of this test assembly's config; null removes it.</summary>
        public static void Set(string key, string value)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove(key);
            if (value != null) config.AppSettings.Settings.Add(key, value);
            config.Save(ConfigurationSaveMode.Modified);
            Reload();
        }

        /// <summary>
        /// Mono's RefreshSection does nothing, so settings read once stay cached; dropping Mono's
        /// cached configuration makes the next read load the file again, as RefreshSection does
        /// on .NET Framework. Elsewhere the field is absent and nothing happens.
        /// </summary>
        public static void Reload()
        {
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            system?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(system, null);
        }
    }
}
