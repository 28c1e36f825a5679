// Stand-in for Windows.Storage.ApplicationData (UWP app settings), which exists only on Windows.
// LocalSettings.Values is a string-to-value map kept in a JSON file under LocalApplicationData;
// an int written reads back as an int, a string as a string.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
    }

    public sealed class ApplicationDataContainer
    {
        public SettingsValues Values { get; } = new SettingsValues();
    }

    /// <summary>Reads and writes the settings file on each call, so every reader sees the last write.</summary>
    public sealed class SettingsValues
    {
        private static readonly object _lock = new();

        public static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "landedex", "jalvitix", "LocalSettings.json");

        public bool TryGetValue(string key, out object? value)
        {
            lock (_lock)
            {
                value = Load().TryGetValue(key, out var token) ? ((JValue)token!).Value : null;
                if (value is long l && l >= int.MinValue && l <= int.MaxValue)
                    value = (int)l;
                return value != null;
            }
        }

        public object? this[string key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set
            {
                lock (_lock)
                {
                    var all = Load();
                    all[key] = value == null ? JValue.CreateNull() : new JValue(value);
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    File.WriteAllText(FilePath, all.ToString(Formatting.Indented));
                }
            }
        }

        private static JObject Load() => File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath)) : new JObject();
    }
}
