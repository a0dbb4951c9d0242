// Stand-in for the phone's IsolatedStorageSettings: the app's settings, kept in a file in the
// folder the host names (the app's isolated storage), so a restarted app finds them.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace System.IO.IsolatedStorage
{
    public class IsolatedStorageSettings
    {
        internal static string folder = "isostore";
        static IsolatedStorageSettings applicationSettings;
        Dictionary<string, object> values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings
        {
            get { return applicationSettings ??= load(); }
        }

        static string file
        {
            get { return Path.Combine(folder, "__ApplicationSettings"); }
        }

        /// <summary>
        /// Each value is stored with its type's name, so it loads as what was saved.
        /// </summary>
        static IsolatedStorageSettings load()
        {
            IsolatedStorageSettings settings = new IsolatedStorageSettings();
            if (File.Exists(file))
            {
                foreach (JsonProperty p in JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateObject())
                {
                    settings.values[p.Name] = p.Value[1].Deserialize(Type.GetType(p.Value[0].GetString()));
                }
            }
            return settings;
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException.
        /// </summary>
        public object this[string key]
        {
            get { return values[key]; }
            set { values[key] = value; }
        }

        public bool Contains(string key)
        {
            return values.ContainsKey(key);
        }

        public void Add(string key, object value)
        {
            values.Add(key, value);
        }

        public void Save()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(file, JsonSerializer.Serialize(values.ToDictionary(v => v.Key, v => new object[] { v.Value.GetType().AssemblyQualifiedName, v.Value })));
        }
    }
}
