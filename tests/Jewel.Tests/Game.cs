/*
 * Drives the App through the Silverlight plug-in the way the hosting page would, with the
 * highscore server program running as a separate process for the game's web calls. Each Game
 * starts a fresh App on its own storage folder and resets Common's statics in the App factory,
 * then offers lookups, clicks and timed waits. Handing one Game's Storage to the next replays a
 * reopening of the page with its saved data. Server's static constructor starts the server on
 * first use, so the first Game built waits for it to listen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Jewel.Components;
using Silverlight;
using Xunit;

// The game shares Application.Current, Common and storage: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jewel.Tests
{
    // App on the plug-in stand-in, started as the host starts it
    public class Game
    {
        /// <summary>
        /// Milliseconds per frame at 30 frames a second, about 33.3, so Frames(7) waits about 233
        /// ms.
        /// </summary>
        public const double Frame = 1000.0 / 30;

        public Game(string initParams = "", string storage = null, int seed = 1, string website = null)
        {
            // A new temporary folder is made for each Game unless one is passed in. Saved levels
            // and the instance ID therefore carry over only when a test hands Storage on.
            Storage = storage ?? Directory.CreateTempSubdirectory("jewel").FullName;
            Plugin = new Plugin(new Uri(Server.Url + "ClientBin/Jewel.xap"), Storage);
            // initParams are key=value entries separated by commas. An entry without '=' throws,
            // and a key given twice makes ToDictionary throw.
            Dictionary<string, string> init = initParams.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
            Plugin.Start(() =>
            {
                App app = new App();
                // Common is static: each run starts from what a new page would have
                Common.Username = "";
                Common.WebsiteURL = website ?? Server.Url;
                // A fixed seed, 1 unless another is given, makes Common.Random give the same
                // numbers on every run.
                Common.Random = new Random(seed);
                // Spare sounds belong to the page that made them
                ((IDictionary)typeof(Common).GetField("_soundSpares", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
                return app;
            }, init);
        }

        public Plugin Plugin { get; private set; }
        public string Storage { get; private set; }
        public MainPage Page { get { return (MainPage)Plugin.Application.RootVisual; } }
        /// <summary>
        /// This is null while no board is visible, since Find returns visible elements only.
        /// </summary>
        public Board Board { get { return (Board)Plugin.Find("Board"); } }

        public List<BoardPiece> Pieces
        {
            // Pieces are the BoardPiece children of the board's first child canvas; other
            // children, such as Tiles, are left out.
            get { return ((Canvas)Board.Children[0]).Children.OfType<BoardPiece>().ToList(); }
        }

        public T Get<T>(string name)
        {
            // FindName finds the element whether it is visible or not, unlike Find.
            return (T)Page.FindName(name);
        }

        // The first visible element of that name or type, as the host finds it
        public T Find<T>(string name)
        {
            // The cast goes through object so that any T compiles. An element of another type
            // throws InvalidCastException.
            return (T)(object)Plugin.Find(name);
        }

        public string Text(string name)
        {
            return Get<TextBlock>(name).Text;
        }

        // Visible along its whole path from the root
        public bool Shows(string name)
        {
            return Plugin.Find(name) != null;
        }

        public void Click(string name)
        {
            // Plugin.Click reports whether a visible element took the click; a hidden target fails
            // the test, naming the element.
            Assert.True(Plugin.Click(name), name + " is not visible");
        }

        public void Frames(int count)
        {
            Plugin.Wait(count * Frame);
        }

        // Clicks the piece at column x, row y (1..8; row 0 is hidden)
        public void ClickPiece(int x, int y)
        {
            // Aims at the centre of the 64-pixel cell: (2,3) is clicked at 160, 160 on the board.
            Plugin.Click("Board", x * 64 + 32, (y - 1) * 64 + 32);
        }

        public void StartLevel()
        {
            // The waits, 400 ms and then 1500 ms, let level select and then the board finish
            // appearing; PauseStops… in JobTests shows that the board is not yet running 600 ms
            // after the level is chosen.
            Click("startGame");
            Plugin.Wait(400);
            Click("selectedLevelGame");
            Plugin.Wait(1500);
        }

        public int[,] Types()
        {
            // Indexed [x, y] with row 0 included; a cell without a piece stays 0.
            int[,] types = new int[8, 9];
            foreach (BoardPiece piece in Pieces) types[piece.GridX, piece.GridY] = piece.Type;
            return types;
        }

        // A swap of neighbours in rows 1..8 that makes a row of three, or one that makes none
        public static int[] FindSwap(int[,] types, bool matching)
        {
            // Scans rows 1..8 from the top and columns from the left, trying the right and lower
            // neighbour of each cell. It returns the first swap whose result has a run exactly
            // when matching asks for one, as {x, y, x2, y2}, or null if there is none.
            for (int y = 1; y <= 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    foreach (int[] d in new[] { new[] { 1, 0 }, new[] { 0, 1 } })
                    {
                        int x2 = x + d[0], y2 = y + d[1];
                        if (x2 > 7 || y2 > 8) continue;
                        // Each swap is tried on a copy, so types keeps the board as it is.
                        int[,] t = (int[,])types.Clone();
                        t[x, y] = types[x2, y2];
                        t[x2, y2] = types[x, y];
                        if (HasRun(t) == matching) return new[] { x, y, x2, y2 };
                    }
                }
            }
            return null;
        }

        public static bool HasRun(int[,] t)
        {
            for (int y = 1; y <= 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    // x < 6 and y < 7 keep x + 2 ≤ 7 and y + 2 ≤ 8 inside the grid. Equal zeros
                    // count as well, so three cells without pieces would make a run.
                    if (x < 6 && t[x, y] == t[x + 1, y] && t[x, y] == t[x + 2, y]) return true;
                    if (y < 7 && t[x, y] == t[x, y + 1] && t[x, y] == t[x, y + 2]) return true;
                }
            }
            return false;
        }
    }

    // The highscore server stand-in, started once on a free localhost port; what it prints is kept
    public static class Server
    {
        public static readonly List<string> Output = new List<string>();
        public static readonly string Url;

        static Server()
        {
            // The free port is handed to the server by --urls, so it does not take its default
            // address.
            int port = FreePort();
            Url = "http://localhost:" + port + "/";
            Process process = Process.Start(new ProcessStartInfo("dotnet", "HighscoreServer.dll --urls " + Url)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true
            });
            // Output arrives on another thread, hence the lock. The last event carries null Data,
            // which Printed skips.
            process.OutputDataReceived += (s, e) => { lock (Output) Output.Add(e.Data); };
            process.BeginOutputReadLine();
            // Without this the server process would outlive the test run.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => process.Kill();
            // Waits until the port accepts a connection, for up to 200 tries 100 ms apart, about
            // 20 s. After that it returns without an error.
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    using (new TcpClient("localhost", port)) return;
                }
                catch (SocketException)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        // Whether the server has printed such a line, within a few seconds
        public static bool Printed(Func<string, bool> match)
        {
            // Polls up to 50 times, 100 ms apart, so a line printed within about 5 s is found.
            // Output is never cleared, so lines from earlier tests match too.
            for (int i = 0; i < 50; i++)
            {
                lock (Output)
                {
                    if (Output.Any(line => line != null && match(line))) return true;
                }
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }

        public static int FreePort()
        {
            // Port 0 makes the operating system pick a free port, which is read back before the
            // listener stops.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void Post(string action, string form)
        {
            using (HttpClient client = new HttpClient())
            {
                // The form is sent as written, already URL-encoded, and a status outside 2xx
                // throws. The server runs int.Parse on score and level, so both must be whole
                // numbers.
                client.PostAsync(Url + "game-actions/" + action, new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded")).Result.EnsureSuccessStatusCode();
            }
        }

        // A site that answers every request with one body, for answers the server stand-in does not give
        public static string Answering(string body)
        {
            string url = "http://localhost:" + FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Serves on a pool thread in an endless loop, and the listener is never stopped, so it
            // lasts until the test process ends. Every request, whatever its path or method, gets
            // the same body.
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            return url;
        }
    }
}
