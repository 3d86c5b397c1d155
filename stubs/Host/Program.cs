// Stand-in for the page that hosts the Silverlight plug-in: it creates App with the page's initParams and reads
// commands, one a line: click NAME [X Y], hover NAME, wait MS, show [NAME]. The end of input exits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Silverlight;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Uri source = new Uri("http://localhost:5080/ClientBin/Jewel.xap");
            string storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jewel");
            Dictionary<string, string> initParams = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--source") source = new Uri(args[++i]);
                else if (args[i] == "--storage") storage = args[++i];
                else
                {
                    // initParams as the page gives them: key=value, comma-separated
                    foreach (string pair in args[i].Split(','))
                    {
                        string[] parts = pair.Split('=', 2);
                        initParams[parts[0]] = parts.Length > 1 ? parts[1] : "";
                    }
                }
            }

            Plugin plugin = new Plugin(source, storage);
            plugin.Start(() => new Jewel.App(), initParams);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                string name = words.Length > 1 ? words[1] : null;
                bool found = true;
                switch (words[0])
                {
                    case "click":
                        found = words.Length > 3
                            ? plugin.Click(name, double.Parse(words[2], CultureInfo.InvariantCulture), double.Parse(words[3], CultureInfo.InvariantCulture))
                            : plugin.Click(name);
                        break;
                    case "hover":
                        found = plugin.Hover(name);
                        break;
                    case "wait":
                        plugin.Wait(double.Parse(name, CultureInfo.InvariantCulture));
                        break;
                    case "show":
                        Console.Write(plugin.Show(name));
                        break;
                    default:
                        Console.WriteLine("unknown command: " + words[0]);
                        break;
                }
                if (!found) Console.WriteLine("no visible element: " + name);
            }
            plugin.Exit();
        }
    }
}
