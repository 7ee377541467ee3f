// Stand-in for Xam.Plugins.Settings: CrossSettings.Current keeps the app's settings in a file
// in the user's application data folder, one "key<TAB>value" line each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue);
        bool GetValueOrDefault(string key, bool defaultValue);
        int GetValueOrDefault(string key, int defaultValue);
        DateTime GetValueOrDefault(string key, DateTime defaultValue);
        bool AddOrUpdateValue(string key, string value);
        bool AddOrUpdateValue(string key, bool value);
        bool AddOrUpdateValue(string key, int value);
        bool AddOrUpdateValue(string key, DateTime value);
        void Clear();
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static bool IsSupported => true;

        /// <summary>
        /// Settings are kept in a tab-separated text file here and reread on every call, while the
        /// plugin on Apple platforms stores them in NSUserDefaults.
        /// </summary>
        public static ISettings Current { get; } = new FileSettings(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Plugin.Settings", "settings.txt"));

        private class FileSettings : ISettings
        {
            private readonly string _path;

            public FileSettings(string path)
            {
                _path = path;
            }

            private Dictionary<string, string> Read() => File.Exists(_path)
                ? File.ReadAllLines(_path).Select(l => l.Split(new[] { '\t' }, 2)).ToDictionary(p => p[0], p => p[1])
                : new Dictionary<string, string>();

            private T Get<T>(string key, T defaultValue) => Read().TryGetValue(key, out var value)
                ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;

            private bool Set(string key, IConvertible value)
            {
                var values = Read();
                values[key] = value?.ToString(CultureInfo.InvariantCulture);
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllLines(_path, values.Select(p => p.Key + "\t" + p.Value));
                return true;
            }

            public string GetValueOrDefault(string key, string defaultValue) => Get(key, defaultValue);
            public bool GetValueOrDefault(string key, bool defaultValue) => Get(key, defaultValue);
            public int GetValueOrDefault(string key, int defaultValue) => Get(key, defaultValue);
            public DateTime GetValueOrDefault(string key, DateTime defaultValue) => Get(key, defaultValue);
            public bool AddOrUpdateValue(string key, string value) => Set(key, value);
            public bool AddOrUpdateValue(string key, bool value) => Set(key, value);
            public bool AddOrUpdateValue(string key, int value) => Set(key, value);
            public bool AddOrUpdateValue(string key, DateTime value) => Set(key, value);

            public void Clear() => File.Delete(_path);
        }
    }
}
