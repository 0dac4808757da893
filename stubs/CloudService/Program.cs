// Stand-in for the game's online service: the console program. It listens on 127.0.0.1 only, at
// the port its command line names; the game's cloudApiUrl setting points at it.
using System;
using System.Globalization;
using System.Threading;

namespace CloudService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            string text = args.Length >= 2 && args[0] == "--port" ? args[1] : args.Length == 1 ? args[0] : null;
            if (text == null || !int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("Usage: CloudService --port PORT [--maps FOLDER]   (a stand-in for the game's online service, on 127.0.0.1)");
                return 2;
            }
            using (CloudServer server = new CloudServer(port))
            using (ManualResetEventSlim stop = new ManualResetEventSlim())
            {
                int maps = Array.IndexOf(args, "--maps");
                if (maps >= 0 && maps + 1 < args.Length) server.ServeMaps(args[maps + 1]);
                server.Start();
                Console.WriteLine("Stand-in online service on " + server.BaseUrl + " (set cloudApiUrl to it). Ctrl+C stops it.");
                Console.WriteLine("Confirmation codes are printed here; no mail is sent, nothing is paid, no licence is issued.");
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            return 0;
        }
    }
}
