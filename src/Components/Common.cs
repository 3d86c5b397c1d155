/*
 * Holds global game state as static members: a shared random generator, the site root address
 * worked out from the host's source address, a tick counter, audio switches, a running unit index
 * and level unlock flags kept through StorageHandler. Sound effects are pooled: PlaySound reuses a
 * finished MediaElement for the same file name when one is available, or creates a new one on
 * SoundsCanvas, and each element returns itself to the pool when it ends. SoundsCanvas must be set
 * before the first sound has to be created, and the static constructor reads
 * Application.Current.Host, so the application must already be running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Browser;
using System.Windows;
using System.IO.IsolatedStorage;

namespace Jewel.Components
{
    public static class Common
    {
        public static Canvas SoundsCanvas { get; set; }

        // Global random number generator
        public static Random Random { get; set; }

        public static string WebsiteURL { get; set; }

        /// <summary>
        /// Compares case-insensitively: any root containing "localhost" is returned as it is, and
        /// every other root gives the fixed address below.
        /// </summary>
        public static string MusicWebsiteURL
        {
            get
            {
                if (WebsiteURL.ToLower().Contains("localhost"))
                {
                    return WebsiteURL;
                }
                else
                {
                    return "http://www.selrilor.net/";
                }
            }
        }

        // Parent Website Username
        public static string Username { get; set; }

        // Tick count
        public static int Ticks { get; set; }

        // Audio flags
        public static bool IsSfxEnabled { get; set; }
        public static bool IsMusicEnabled { get; set; }
        public static bool IsFirstPlay { get; set; }

        // Instance ID
        public static string InstanceID { get; set; }
        
        // Global unique ID
        private static int _nextUnitID = 0;
        /// <summary>
        /// Each read returns the current value and then increments it, so the first read gives 0
        /// and the next 1.
        /// </summary>
        public static int NextUnitIndex
        {
            get
            {
                return _nextUnitID++;
            }
        }

        static Common()
        {
            Random = new Random(DateTime.Now.Millisecond);
            // Remove the last string of the url to find the root url of the site for posting and gettings scores
            string root = string.Empty;
            IsFirstPlay = true;
            Username = string.Empty;
            Ticks = 0;
            IsSfxEnabled = true;
            IsMusicEnabled = true;

            string[] parts = Application.Current.Host.Source.AbsoluteUri.Split(new char[]{'/'});
            foreach (string part in parts)
            {
                if (part.ToLower() == "clientbin")
                {
                    break;
                }
                else
                {
                    root += part + "/";
                }
            }
            // Trimming and appending one slash leaves exactly one trailing slash.
            Common.WebsiteURL = root.TrimEnd(new char[] {'/'}) + "/";
        }

        /// <summary>
        /// Maps each sound file name to the elements that have finished playing it and can be
        /// replayed.
        /// </summary>
        private static Dictionary<string, List<System.Windows.Controls.MediaElement>> _soundSpares = new Dictionary<string, List<MediaElement>>();

        public static void Debug(object o)
        {
            System.Diagnostics.Debug.WriteLine(o);
        }

        /// <summary>
        /// Grid cost with 10 per straight step and 14 per diagonal step: diagonals cover the
        /// shorter axis and straight steps cover the rest. From (0,0) to (3,1): 3 across and 1 down
        /// give (3 - 1) * 10 + 1 * 14 = 34.
        /// </summary>
        public static int GetDistanceValue(int x1, int y1, int x2, int y2)
        {
            int horizontalDistance = x2 - x1, verticalDistance = y2 - y1;

            if (horizontalDistance < 0)
                horizontalDistance = -horizontalDistance;
            if (verticalDistance < 0)
                verticalDistance = -verticalDistance;

            if (horizontalDistance >= verticalDistance)
                return ((horizontalDistance - verticalDistance) * 10) + (verticalDistance * 14);   
            else
                return ((verticalDistance - horizontalDistance) * 10) + (horizontalDistance * 14);   
        }

        /// <summary>
        /// Wraps by 360 only once, so only inputs from -360 up to below 720 land in [0, 360): -90
        /// gives 270 and 370 gives 10. NaN fails both comparisons and is returned as 0.
        /// </summary>
        public static double NormalizeAngle(double angle)
        {
            double value = angle;
            if (value < 0.0)
            {
                value = 360 + value;
            }
            else if (value >= 360)
            {
                value -= 360;
            }
            return (double.IsNaN(value)) ? 0 : value;
        }

        /// <summary>
        /// Rewinds to the start before playing. When music is off, the element is stopped instead.
        /// </summary>
        public static void PlayMusic(MediaElement music)
        {
            if (IsMusicEnabled)
            {
                music.Position = new TimeSpan(0);
                music.Play();
            }
            else
            {
                StopMusic(music);
            }
        }

        public static void StopMusic(MediaElement music)
        {
            music.Stop();
        }

        /// <summary>
        /// Returns null for a null source or when effects are off. Otherwise it takes the oldest
        /// pooled element for this file and replays it from the start. If the pool is empty, it
        /// creates an auto-playing element under "sounds/" and adds it to SoundsCanvas. Reused
        /// elements are already on the canvas.
        /// </summary>
        public static MediaElement PlaySound(string source)
        {
            if (source == null)
            {
                return null;
            }
            else if (IsSfxEnabled)
            {
                if (!_soundSpares.ContainsKey(source))
                {
                    _soundSpares.Add(source, new List<MediaElement>());
                }
                MediaElement sound;
                if (_soundSpares[source].Count > 0)
                {
                    sound = _soundSpares[source][0];
                    _soundSpares[source].RemoveAt(0);
                    sound.Position = new TimeSpan(0);
                    sound.Play();
                }
                else
                {
                    // Tag carries the file name so sound_MediaEnded can find the right pool.
                    sound = new MediaElement() 
                    { 
                        AutoPlay = true, 
                        Source = new Uri("sounds/" + source, UriKind.Relative),
                        Tag = source
                    };
                    // Subscribed once per new element, so each element returns to its pool every
                    // time it finishes.
                    sound.MediaEnded += new RoutedEventHandler(sound_MediaEnded);
                    SoundsCanvas.Children.Add(sound);
                }
                return sound;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The pool entry always exists here, because PlaySound creates it before it creates any
        /// element.
        /// </summary>
        public static void sound_MediaEnded(object sender, RoutedEventArgs e)
        {
            MediaElement sound = (MediaElement)sender;
            string source = sound.Tag.ToString();
            _soundSpares[source].Add(sound);
        }

        /// <summary>
        /// Every level of 1 or below, including 0 and negative numbers, is available. Higher levels
        /// need a stored non-null "Map&lt;n&gt;Available" value.
        /// </summary>
        public static bool IsLevelAvailable(int level)
        {
            if (level <= 1)
            {
                return true;
            }
            else if (StorageHandler.Get("Map" + level.ToString() + "Available") != null)
            {
                return true;
            }
            return false;
        }

        public static void MakeLevelAvailable(int level)
        {
            // Writes only for levels not yet available, so a repeated call stores nothing.
            if (!Common.IsLevelAvailable(level))
            {
                StorageHandler.Set("Map" + level.ToString() + "Available", true);
            }
        }

        /// <summary>
        /// Level 1 always has its name. Levels 2 to 5 show their name only once unlocked, and every
        /// other number gives "Locked".
        /// </summary>
        public static string GetLevelName(int levelNo)
        {
            string lname = "Locked";
            switch (levelNo)
            {
                case 1:
                    lname = "Egypt";
                    break;
                case 2:
                    if (Common.IsLevelAvailable(2))
                    {
                        lname = "England";
                    }
                    break;
                case 3:
                    if (Common.IsLevelAvailable(3))
                    {
                        lname = "Japan";
                    }
                    break;
                case 4:
                    if (Common.IsLevelAvailable(4))
                    {
                        lname = "Mexico";
                    }
                    break;
                case 5:
                    if (Common.IsLevelAvailable(5))
                    {
                        lname = "India";
                    }
                    break;
            }
            return lname;
        }

        /// <summary>
        /// Play the Menu click sound
        /// </summary>
        public static void PlayClickSound()
        {
            Common.PlaySound("click2.mp3");
        }
    }
}
