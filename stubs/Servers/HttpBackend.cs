// Stand-in of the game's servers: the web backend over HTTP (/TS/*.php, /TS/version.json, /api/...).
// One server answers every host the scripts name; the engine stand-in sends them all here.
// This file holds the request plumbing and the routing; the handlers are in Http*.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TallaFen.StandIn.Servers
{
    /// <summary>A request as the handlers see it: fields from the form, a JSON body or the query.</summary>
    internal sealed class HttpRequestData
    {
        public string Method = "GET";
        public string Path = "/";
        public readonly Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Form = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        public JObject Json;
        public byte[] Body = new byte[0];
        public string ContentType = "";
        public string HeaderUserId;
        public string Bearer;

        /// <summary>A field from the form, else the JSON body, else the query string; "" when absent.</summary>
        public string this[string name]
        {
            get
            {
                if (Form.TryGetValue(name, out string value))
                    return value;
                JToken token = Json?[name];
                if (token != null && token.Type != JTokenType.Null)
                    return token.Type == JTokenType.Boolean ? token.Value<bool>().ToString().ToLowerInvariant() : token.ToString();
                return Query.TryGetValue(name, out value) ? value : "";
            }
        }

        public int Int(string name, int fallback = 0)
        {
            return int.TryParse(this[name], out int value) ? value : fallback;
        }

        /// <summary>The first of several names that is present.</summary>
        public string Any(params string[] names)
        {
            foreach (string name in names)
            {
                string value = this[name];
                if (value.Length > 0)
                    return value;
            }
            return "";
        }
    }

    internal sealed class HttpReply
    {
        public int Status = 200;
        public string ContentType = "application/json; charset=utf-8";
        public byte[] Bytes = new byte[0];

        public static HttpReply Json(JToken json, int status = 200)
        {
            return new HttpReply { Status = status, Bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None)) };
        }

        public static HttpReply Text(string text, int status = 200)
        {
            return new HttpReply { Status = status, ContentType = "text/plain; charset=utf-8", Bytes = Encoding.UTF8.GetBytes(text) };
        }

        public static HttpReply Error(int status, string message)
        {
            return Json(new JObject { ["status"] = "error", ["error"] = message, ["message"] = message }, status);
        }

        public static HttpReply Ok(string message = "")
        {
            return Json(new JObject { ["status"] = "success", ["success"] = true, ["message"] = message });
        }
    }

    internal sealed partial class HttpBackend
    {
        private readonly Store _store;
        private readonly Dictionary<string, Func<HttpRequestData, HttpReply>> _php =
            new Dictionary<string, Func<HttpRequestData, HttpReply>>(StringComparer.OrdinalIgnoreCase);

        public HttpBackend(Store store)
        {
            _store = store;
            RegisterAccountScripts();
            RegisterSocialScripts();
        }

        public async Task Handle(HttpContext context)
        {
            HttpRequestData request = await Read(context.Request);
            HttpReply reply;
            try
            {
                lock (_store.Sync)
                {
                    reply = Dispatch(request);
                }
            }
            catch (Exception e)
            {
                reply = HttpReply.Error(500, e.Message);
            }
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            await context.Response.Body.WriteAsync(reply.Bytes, 0, reply.Bytes.Length);
        }

        private static async Task<HttpRequestData> Read(HttpRequest http)
        {
            var request = new HttpRequestData
            {
                Method = http.Method.ToUpperInvariant(), Path = http.Path.Value ?? "/",
                ContentType = http.ContentType ?? "", HeaderUserId = http.Headers["X-User-Id"].ToString(),
            };
            string authorization = http.Headers["Authorization"].ToString();
            if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                request.Bearer = authorization.Substring(7).Trim();
            foreach (var pair in http.Query)
                request.Query[pair.Key] = pair.Value.Count > 0 ? pair.Value[0] : "";

            if (http.HasFormContentType)
            {
                IFormCollection form = await http.ReadFormAsync();
                foreach (var pair in form)
                    request.Form[pair.Key] = pair.Value.Count > 0 ? pair.Value[0] : "";
                foreach (IFormFile file in form.Files)
                {
                    using (var buffer = new MemoryStream())
                    {
                        await file.CopyToAsync(buffer);
                        request.Files[file.Name] = buffer.ToArray();
                    }
                }
                return request;
            }

            using (var buffer = new MemoryStream())
            {
                await http.Body.CopyToAsync(buffer);
                request.Body = buffer.ToArray();
            }
            string text = request.Body.Length > 0 && request.Body.Length < 1 << 20 ? Encoding.UTF8.GetString(request.Body).Trim() : "";
            if (text.StartsWith("{", StringComparison.Ordinal))
            {
                try
                {
                    request.Json = JObject.Parse(text);
                }
                catch (JsonException)
                {
                }
            }
            return request;
        }

        private HttpReply Dispatch(HttpRequestData r)
        {
            string path = r.Path;
            if (path == "/")
                return HttpReply.Text("Stand-in of the game's servers: web backend");
            if (path.Equals("/TS/version.json", StringComparison.OrdinalIgnoreCase))
                return HttpReply.Json(_store.VersionConfig);
            if (path.StartsWith("/TS/", StringComparison.OrdinalIgnoreCase)
                && _php.TryGetValue(path.Substring(4), out var script))
            {
                return script(r);
            }
            if (path.StartsWith("/files/", StringComparison.Ordinal))
                return ServeFile(path.Substring(7));
            if (path.StartsWith("/pay/", StringComparison.Ordinal))
                return PaymentPage(path.Substring(5));
            string[] parts = path.Trim('/').Split('/');
            if (parts.Length >= 2 && parts[0] == "api")
            {
                HttpReply reply = Api(r, parts);
                if (reply != null)
                    return reply;
            }
            return HttpReply.Error(404, "Not found: " + r.Method + " " + path);
        }

        private HttpReply Api(HttpRequestData r, string[] p)
        {
            switch (p[1])
            {
                case "users":
                    return p.Length == 4 ? UserApi(r, p[2], p[3]) : null;
                case "profile-background":
                    return p.Length == 3 ? BackgroundApi(r, p[2]) : null;
                case "friends":
                    return FriendsApi(r, p);
                case "clans":
                    return ClansApi(r, p);
                case "inventory":
                    return InventoryApi(r, string.Join("/", p.Skip(2)));
                case "market":
                    return p.Length == 3 ? MarketApi(r, p[2]) : null;
                case "listings":
                    return p.Length == 3 && p[2] == "my" ? MyListingsApi(r) : null;
                case "history":
                    return p.Length == 4 ? HistoryApi(r, p[2], p[3]) : null;
            }
            return null;
        }

        private HttpReply ServeFile(string name)
        {
            if (!_store.Files.TryGetValue(name, out var file))
                return HttpReply.Error(404, "No such file");
            return new HttpReply { ContentType = file.ContentType, Bytes = file.Data };
        }

        /// <summary>The confirmation page of a payment. It only shows the state: nothing here pays.</summary>
        private HttpReply PaymentPage(string paymentId)
        {
            if (!_store.Payments.TryGetValue(paymentId, out var payment))
                return HttpReply.Error(404, "No such payment");
            return HttpReply.Text("Payment " + payment.Id + ": " + payment.OrderType + " " + payment.Amount + " RUB, " + payment.Status);
        }

        // ----------------------------------------------------------------- helpers

        /// <summary>The caller of an /api route: X-User-Id and Bearer must be a live session.</summary>
        private User ApiUser(HttpRequestData r)
        {
            return int.TryParse(r.HeaderUserId, out int id) ? _store.Authorize(id, r.Bearer) : null;
        }

        /// <summary>The caller of a script that posts its user id and token.</summary>
        private User FormUser(HttpRequestData r, params string[] idFields)
        {
            int id = 0;
            foreach (string field in idFields.Length > 0 ? idFields : new[] { "userId", "user_id" })
            {
                if (int.TryParse(r[field], out id))
                    break;
            }
            return _store.Authorize(id, r["token"]);
        }

        private static HttpReply Unauthorized()
        {
            return HttpReply.Error(401, "Unauthorized");
        }

        private User UserParam(HttpRequestData r, params string[] names)
        {
            return _store.UserOrNull(r.Any(names));
        }
    }
}
