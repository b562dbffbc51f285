// Plain stand-in for the engine's application settings, device info, stored preferences and
// bundled resources: not the engine. Settings come from environment variables.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>PERSISTENT_DATA_PATH, default: PersistentData beside the program.</summary>
        public static string persistentDataPath
        {
            get { return Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH") ?? Path.Combine(AppContext.BaseDirectory, "PersistentData"); }
        }

        /// <summary>BUNDLE_IDENTIFIER, default: the template game's bundle id.</summary>
        public static string identifier
        {
            get { return Environment.GetEnvironmentVariable("BUNDLE_IDENTIFIER") ?? "com.example.template"; }
        }
    }

    public static class SystemInfo
    {
        /// <summary>Made once and kept in the persistent data folder.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                // Unlike Unity, which takes the id from the device, this stub gives each new
                // persistent data folder a new random id.
                string file = Path.Combine(Application.persistentDataPath, "device-id");
                if (!File.Exists(file))
                {
                    Directory.CreateDirectory(Application.persistentDataPath);
                    File.WriteAllText(file, Guid.NewGuid().ToString("N"));
                }
                return File.ReadAllText(file);
            }
        }
    }

    public static class Resources
    {
        /// <summary>Reads Resources/name.json beside the program; null when there is none.</summary>
        public static T Load<T>(string name) where T : class
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", name + ".json");
            return File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) : null;
        }
    }

    /// <summary>Kept in PlayerPrefs.json in the persistent data folder.</summary>
    public static class PlayerPrefs
    {
        private static string loadedFile;
        private static Dictionary<string, object> values;

        private static Dictionary<string, object> Values
        {
            get
            {
                string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
                // Unlike Unity, whose preferences don't follow persistentDataPath, this stub
                // reloads them whenever the folder changes, dropping any values that were set but
                // not saved.
                if (file != loadedFile)
                {
                    loadedFile = file;
                    values = File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(file)) : new Dictionary<string, object>();
                }
                return values;
            }
        }

        public static bool HasKey(string key)
        {
            return Values.ContainsKey(key);
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            object value;
            return Values.TryGetValue(key, out value) && value is long ? (int)(long)value : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            Values[key] = (long)value;
        }

        public static string GetString(string key)
        {
            object value;
            return Values.TryGetValue(key, out value) ? value as string ?? "" : "";
        }

        public static void SetString(string key, string value)
        {
            Values[key] = value;
        }

        public static void Save()
        {
            string json = JsonConvert.SerializeObject(Values);
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(loadedFile, json);
        }
    }
}
