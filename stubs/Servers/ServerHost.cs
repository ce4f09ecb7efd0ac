// Stand-in of the game's servers: starts and stops all of them on 127.0.0.1 (web backend, social and
// donation WebSockets, game server over UDP, dev-auth endpoint) around one in-memory Store.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    /// <summary>
    /// The running stand-in servers. Tests call Start with 0 for each port to get free loopback
    /// ports, read the ports back, and use Store to add users, read mails and mark payments paid.
    /// </summary>
    public sealed class ServerHost : IDisposable
    {
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private WebApplication _http;
        private WebApplication _social;
        private WebApplication _donation;
        private WebApplication _devAuth;
        private GameUdp _game;

        public Store Store { get; }
        public int HttpPort { get; private set; }
        public int SocialPort { get; private set; }
        public int DonationPort { get; private set; }
        public int GameUdpPort { get; private set; }
        public int DevAuthPort { get; private set; }

        /// <summary>What TS_BACKEND_URL should hold.</summary>
        public string HttpUrl => "http://127.0.0.1:" + HttpPort;
        public string SocialUrl => "ws://127.0.0.1:" + SocialPort;
        public string DonationUrl => "ws://127.0.0.1:" + DonationPort;

        /// <summary>What TS_DEV_AUTH_URL should hold.</summary>
        public string DevAuthUrl => "http://127.0.0.1:" + DevAuthPort + "/authorize";

        private ServerHost(Store store)
        {
            Store = store ?? new Store();
        }

        /// <summary>Starts every server; a port of 0 takes a free loopback port.</summary>
        public static ServerHost Start(int httpPort = 0, int socialPort = 0, int donationPort = 0,
            int gameUdpPort = 0, int devAuthPort = 0, Store store = null)
        {
            var host = new ServerHost(store);
            try
            {
                var backend = new HttpBackend(host.Store);
                var social = new SocialSocket(host.Store);
                var donation = new DonationSocket(host.Store);
                host._http = StartWeb(httpPort, backend.Handle, false);
                host.HttpPort = PortOf(host._http);
                host.Store.PublicBaseUrl = host.HttpUrl;
                host._social = StartWeb(socialPort, context => social.Handle(context, host._stop.Token), true);
                host.SocialPort = PortOf(host._social);
                host._donation = StartWeb(donationPort, context => donation.Handle(context, host._stop.Token), true);
                host.DonationPort = PortOf(host._donation);
                host._devAuth = StartWeb(devAuthPort, host.Authorize, false);
                host.DevAuthPort = PortOf(host._devAuth);
                host._game = new GameUdp(host.Store, gameUdpPort);
                host.GameUdpPort = host._game.Port;
                return host;
            }
            catch
            {
                host.Stop();
                throw;
            }
        }

        public void Stop()
        {
            if (!_stop.IsCancellationRequested)
                _stop.Cancel();
            foreach (WebApplication app in new[] { _http, _social, _donation, _devAuth })
            {
                if (app == null)
                    continue;
                try
                {
                    using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                        app.StopAsync(timeout.Token).GetAwaiter().GetResult();
                    ((IDisposable)app).Dispose();
                }
                catch (Exception)
                {
                }
            }
            _http = _social = _donation = _devAuth = null;
            _game?.Dispose();
            _game = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private static WebApplication StartWeb(int port, RequestDelegate handler, bool webSockets)
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = new string[0] });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
            WebApplication app = builder.Build();
            if (webSockets)
                app.UseWebSockets();
            app.Run(handler);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        private static int PortOf(WebApplication app)
        {
            string url = app.Urls.First();
            return new Uri(url).Port;
        }

        /// <summary>
        /// The dev-auth endpoint the dedicated room server asks (TS_DEV_AUTH_URL): POST
        /// {userId, sessionToken, action} gives {ok, userId, action, adminLevel} from the store.
        /// dev_status is granted to any live session (with its level), other actions need level 1+.
        /// </summary>
        private async Task Authorize(HttpContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                body = await reader.ReadToEndAsync();
            JObject request;
            try
            {
                request = JObject.Parse(body);
            }
            catch (Exception)
            {
                request = null;
            }
            int status;
            JObject reply;
            lock (Store.Sync)
            {
                string userId = request?["userId"]?.ToString() ?? "";
                string action = request?["action"]?.ToString() ?? "";
                User user = int.TryParse(userId, out int id) ? Store.Authorize(id, request?["sessionToken"]?.ToString()) : null;
                int level = user == null ? 0 : Math.Clamp(user.AdminLevel, 0, 5);
                bool ok = user != null && (action == "dev_status" || level >= 1);
                status = context.Request.Path != "/authorize" || request == null ? 404 : user == null ? 403 : 200;
                reply = new JObject { ["ok"] = ok && status == 200, ["userId"] = userId, ["action"] = action, ["adminLevel"] = level };
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(reply.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
