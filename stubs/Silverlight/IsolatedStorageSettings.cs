// Stand-in for Silverlight's isolated storage settings: kept in a file in the plug-in host's storage folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private static IsolatedStorageSettings _applicationSettings;
        private Dictionary<string, object> _values = new Dictionary<string, object>();
        private string _file;

        // The folder the plug-in host keeps isolated storage in; a new plug-in reads it anew
        private static string _folder;

        internal static string Folder
        {
            set
            {
                _folder = value;
                _applicationSettings = null;
            }
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                string file = Path.Combine(_folder, "settings.json");
                if (_applicationSettings == null)
                {
                    _applicationSettings = new IsolatedStorageSettings { _file = file };
                    if (File.Exists(file))
                    {
                        foreach (KeyValuePair<string, JsonElement> pair in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)))
                        {
                            _applicationSettings._values[pair.Key] = ToValue(pair.Value);
                        }
                    }
                }
                return _applicationSettings;
            }
        }

        /// <summary>
        /// Numbers come back as int, and values other than true or false as strings, so a saved
        /// double or object does not come back as it was; Silverlight's settings keep each value's
        /// own type.
        /// </summary>
        private static object ToValue(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.GetBoolean();
                case JsonValueKind.Number:
                    return element.GetInt32();
                default:
                    return element.GetString();
            }
        }

        public object this[string key]
        {
            get { return _values[key]; }
            set { _values[key] = value; }
        }

        public void Add(string key, object value)
        {
            _values.Add(key, value);
        }

        public bool Contains(string key)
        {
            return _values.ContainsKey(key);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.WriteAllText(_file, JsonSerializer.Serialize(_values));
        }
    }
}
