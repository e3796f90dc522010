using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AcceleriderLite.Models.Config
{
    /// <summary>
    /// Settings kept in config.json beside the program; a missing file or key keeps the default.
    /// </summary>
    public static class DefaultConfig
    {
        public static string FilePath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

        public static string DownloadPath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads");

        public static int DownloadThreads { get; set; } = 4;

        public static int DownloadParallelTasks { get; set; } = 2;

        /// <summary>
        /// KiB per second, 0 for no limit.
        /// </summary>
        public static int DownloadSpeedLimit { get; set; }

        public static int UploadParallelTasks { get; set; } = 1;

        public static int UploadThreads { get; set; } = 2;

        public static string AccessToken { get; set; } = "";

        /// <summary>
        /// When set (e.g. http://127.0.0.1:8600), the API hosts' scheme, host and port are replaced with it.
        /// </summary>
        public static string ApiServer { get; set; } = "";

        public static Dictionary<string, string> PluginConfigs { get; set; } = new Dictionary<string, string>();

        private static IEnumerable<System.Reflection.PropertyInfo> Settings =>
            typeof(DefaultConfig).GetProperties().Where(p => p.Name != nameof(FilePath));

        public static void Load()
        {
            if (!File.Exists(FilePath)) return;
            var json = JObject.Parse(File.ReadAllText(FilePath));
            foreach (var p in Settings.Where(p => json[p.Name] != null))
                p.SetValue(null, json[p.Name].ToObject(p.PropertyType));
        }

        public static void Save()
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Settings.ToDictionary(p => p.Name, p => p.GetValue(null)), Formatting.Indented));
        }
    }
}
