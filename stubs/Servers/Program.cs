// Stand-in of the game's servers: the console start. Ports come from arguments or environment
// variables, with the scripts' ports as defaults; --user adds accounts to the empty store.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace TallaFen.StandIn.Servers
{
    public static class Program
    {
        private const string Usage =
            "Stand-in of the game's servers (127.0.0.1 only, in-memory store).\n" +
            "  --http N      web backend port      (TS_SERVERS_HTTP_PORT, else the port of TS_BACKEND_URL, else 5080)\n" +
            "  --social N    social WebSocket port (TS_SERVERS_SOCIAL_PORT, else 8888)\n" +
            "  --donation N  donation WebSocket    (TS_SERVERS_DONATION_PORT, else 8890)\n" +
            "  --udp N       game server UDP port  (TS_SERVERS_GAME_UDP_PORT, else 8882)\n" +
            "  --devauth N   dev-auth port         (TS_SERVERS_DEV_AUTH_PORT, else the port of TS_DEV_AUTH_URL, else 8895)\n" +
            "  --user email:password:nickname[:adminLevel[:gold]]   add an account (repeatable)\n" +
            "  --seconds N   stop after N seconds (default: until Ctrl+C)";

        public static int Main(string[] args)
        {
            int http = Port(args, "--http", "TS_SERVERS_HTTP_PORT", UrlPort("TS_BACKEND_URL", 5080));
            int social = Port(args, "--social", "TS_SERVERS_SOCIAL_PORT", 8888);
            int donation = Port(args, "--donation", "TS_SERVERS_DONATION_PORT", 8890);
            int udp = Port(args, "--udp", "TS_SERVERS_GAME_UDP_PORT", 8882);
            int devAuth = Port(args, "--devauth", "TS_SERVERS_DEV_AUTH_PORT", UrlPort("TS_DEV_AUTH_URL", 8895));
            int seconds = Port(args, "--seconds", "", 0);
            if (Array.IndexOf(args, "--help") >= 0 || http < 0 || social < 0 || donation < 0 || udp < 0 || devAuth < 0)
            {
                Console.WriteLine(Usage);
                return http < 0 || social < 0 || donation < 0 || udp < 0 || devAuth < 0 ? 2 : 0;
            }

            using (ServerHost host = ServerHost.Start(http, social, donation, udp, devAuth))
            {
                for (int i = 0; i + 1 < args.Length; i++)
                {
                    if (args[i] != "--user")
                        continue;
                    string[] parts = args[i + 1].Split(':');
                    if (parts.Length < 3)
                    {
                        Console.Error.WriteLine("--user needs email:password:nickname[:adminLevel[:gold]]");
                        return 2;
                    }
                    User user = host.Store.AddUser(parts[0], parts[1], parts[2], parts.Length > 3 && int.TryParse(parts[3], out int level) ? level : 0);
                    user.Gold = parts.Length > 4 && int.TryParse(parts[4], out int gold) ? gold : 0;
                    Console.WriteLine("user " + user.Id + " " + user.Email + " (" + user.Nickname + ", admin level " + user.AdminLevel + ", gold " + user.Gold + ")");
                }
                Console.WriteLine("web backend   " + host.HttpUrl + "   (TS_BACKEND_URL)");
                Console.WriteLine("social ws     " + host.SocialUrl);
                Console.WriteLine("donation ws   " + host.DonationUrl);
                Console.WriteLine("game udp      127.0.0.1:" + host.GameUdpPort);
                Console.WriteLine("dev-auth      " + host.DevAuthUrl + "   (TS_DEV_AUTH_URL)");

                var done = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    done.Set();
                };
                // kill (SIGTERM) stops it too: the web hosts' own console handling would only swallow the signal.
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, e => { e.Cancel = true; done.Set(); }))
                    done.Wait(seconds > 0 ? TimeSpan.FromSeconds(seconds) : Timeout.InfiniteTimeSpan);
            }
            return 0;
        }

        /// <summary>The argument's value, else the variable's, else the fallback; -1 when a value is not a port.</summary>
        private static int Port(string[] args, string flag, string variable, int fallback)
        {
            string value = null;
            int at = Array.IndexOf(args, flag);
            if (at >= 0 && at + 1 < args.Length)
                value = args[at + 1];
            else if (variable.Length > 0)
                value = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrWhiteSpace(value))
                return fallback;
            return int.TryParse(value, out int port) && port >= 0 && port <= 65535 ? port : -1;
        }

        private static int UrlPort(string variable, int fallback)
        {
            string url = Environment.GetEnvironmentVariable(variable);
            return Uri.TryCreate(url ?? "", UriKind.Absolute, out Uri uri) && !uri.IsDefaultPort ? uri.Port : fallback;
        }
    }
}
