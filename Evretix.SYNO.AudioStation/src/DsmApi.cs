using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;

namespace Evretix.SYNO
{
    /// <summary>
    /// A session with the DSM web API of a NAS: finds the requested APIs, logs in and sends their
    /// requests. Every failure surfaces as a DsmApiException.
    /// </summary>
    public class DsmApi
    {
        private static readonly Dictionary<string, Func<Api>> apiKinds = new Dictionary<string, Func<Api>>
        {
            { "SYNO.AudioStation.RemotePlayer", () => new RemotePlayer() },
            { "SYNO.AudioStation.RemotePlayerStatus", () => new RemotePlayerStatus() },
            { "SYNO.AudioStation.Cover", () => new Cover() },
        };
        private volatile string sid;

        public string Server { get; set; }
        public string Port { get; set; }
        public string Username { get; set; }
        public SecureString Password { get; set; }
        public string DoubleCode { get; set; }
        public bool Secured { get; set; }
        public bool AcceptNotSignedCertificate { get; set; }
        public bool IsConnected => sid != null;

        /// <summary>
        /// The requested APIs that the server offers, by name; null before Connect. The indexer
        /// yields null for a name the server doesn't offer.
        /// </summary>
        public Hashtable Apis { get; private set; }

        public void Connect(string[] apiNames)
        {
            sid = null;
            JToken offered = Request(new Api { Link = this, Name = "SYNO.API.Info", Path = "query.cgi", Version = 1 }, "query", "query", string.Join(",", apiNames));
            Hashtable apis = new Hashtable();
            foreach (string name in apiNames)
            {
                if (offered[name] is JObject info)
                {
                    Api api = apiKinds.TryGetValue(name, out Func<Api> create) ? create() : new Api();
                    api.Link = this;
                    api.Name = name;
                    api.Path = (string)info["path"];
                    api.Version = (int)info["maxVersion"];
                    apis[name] = api;
                }
            }
            Apis = apis;
            Api auth = apis["SYNO.API.Auth"] as Api ?? throw new DsmApiException(102);
            sid = (string)Request(auth, "login", "account", Username, "passwd", new NetworkCredential("", Password).Password,
                "session", "AudioStation", "format", "sid", "otp_code", DoubleCode)["sid"];
        }

        public bool Disconnect()
        {
            Request((Api)Apis["SYNO.API.Auth"], "logout", "session", "AudioStation");
            sid = null;
            return true;
        }

        /// <summary>
        /// Sends a GET to the API's path with the given name and value pairs, leaving out empty
        /// values, and returns the reply's bytes.
        /// </summary>
        internal byte[] Get(Api api, string method, string[] args)
        {
            StringBuilder query = new StringBuilder($"api={api.Name}&version={api.Version}&method={method}");
            for (int i = 0; i + 1 < args.Length; i += 2)
                if (!string.IsNullOrEmpty(args[i + 1]))
                    query.Append('&').Append(args[i]).Append('=').Append(Uri.EscapeDataString(args[i + 1]));
            if (sid != null)
                query.Append("&_sid=").Append(sid);
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create($"{(Secured ? "https" : "http")}://{Server}:{Port}/webapi/{api.Path}?{query}");
                if (AcceptNotSignedCertificate)
                    request.ServerCertificateValidationCallback = delegate { return true; };
                using (WebResponse response = request.GetResponse())
                using (MemoryStream body = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(body);
                    return body.ToArray();
                }
            }
            catch (WebException ex)
            {
                throw new DsmApiException(DsmApiException.TransportError, ex.Message);
            }
        }

        internal JToken Request(Api api, string method, params string[] args)
        {
            return Parse(Get(api, method, args));
        }

        /// <summary>
        /// Returns the data of a JSON reply, or throws its error.
        /// </summary>
        internal static JToken Parse(byte[] reply)
        {
            JObject json;
            try
            {
                json = JObject.Parse(Encoding.UTF8.GetString(reply));
            }
            catch (JsonException ex)
            {
                throw new DsmApiException(DsmApiException.TransportError, ex.Message);
            }
            if (!(bool)json["success"])
                throw new DsmApiException((int)json["error"]["code"]);
            return json["data"];
        }
    }

    /// <summary>
    /// One API of the server, reached at its path with the highest version the server offers.
    /// </summary>
    public class Api
    {
        internal DsmApi Link { get; set; }
        public string Name { get; internal set; }
        public string Path { get; internal set; }
        public int Version { get; internal set; }

        protected JToken Request(string method, params string[] args)
        {
            return Link.Request(this, method, args);
        }
    }

    public class DsmApiException : Exception
    {
        /// <summary>
        /// No DSM code: the request failed on its way, or the client refused it.
        /// </summary>
        public const int TransportError = -1;

        private static readonly Dictionary<int, string> messages = new Dictionary<int, string>
        {
            { 100, "Unknown error" },
            { 101, "Invalid parameter" },
            { 102, "The requested API does not exist" },
            { 103, "The requested method does not exist" },
            { 104, "The requested version does not support the functionality" },
            { 105, "The logged in session does not have permission" },
            { 106, "Session timeout" },
            { 107, "Session interrupted by duplicate login" },
            { 119, "SID not found" },
            { 400, "No such account or incorrect password" },
            { 401, "Account disabled" },
            { 402, "Permission denied" },
            { 403, "2-step verification code required" },
            { 404, "Failed to authenticate 2-step verification code" },
        };

        public int ErrorCode { get; }

        public DsmApiException(int errorCode, string message = null)
            : base(message ?? (messages.TryGetValue(errorCode, out string text) ? text : "DSM error " + errorCode))
        {
            ErrorCode = errorCode;
        }
    }
}
