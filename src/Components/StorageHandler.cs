/*
 * Stores named settings in the application's isolated storage settings and reads them back. The
 * static strings are the key names callers pass to Set and Get.
 */
using System;
using System.Linq;
using System.IO.IsolatedStorage;
using Liquid;

namespace Jewel.Components
{
    public class StorageHandler
    {
        //These are strings for all the keys we store in memory:
        public static string MusicEnabledName   = "MusicEnabled";
        public static string SfxEnabledName     = "SfxEnabled";
        public static string FirstPlay          = "FirstPlay";
        public static string InstanceIDName     = "InstanceID";
        public static string Map2Available      = "Map2Available";
        public static string Map3Available      = "Map3Available";
        public static string Map4Available      = "Map4Available";
        public static string Map5Available      = "Map5Available";

        /// <summary>
        /// Overwrites an existing key or adds a new one, then saves straight away so every single
        /// write is persisted.
        /// </summary>
        public static void Set(string name, object value)
        {
            if(IsolatedStorageSettings.ApplicationSettings.Contains(name))
            {
                IsolatedStorageSettings.ApplicationSettings[name] = value;
            }
            else
            {
                IsolatedStorageSettings.ApplicationSettings.Add(name, value);
            }

            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// Returns null both for a missing key and for a stored null, so callers cannot tell these
        /// apart. Callers must cast the returned object themselves.
        /// </summary>
        public static object Get(string name)
        {
            if (IsolatedStorageSettings.ApplicationSettings.Contains(name))
            {
                return IsolatedStorageSettings.ApplicationSettings[name];
            }

            return null;
        }
    }
}
