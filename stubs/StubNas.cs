// Stand-in for the NAS: a small server that answers the DSM web API requests of the client
// (SYNO.API.Info, SYNO.API.Auth and the remote player, status and cover APIs of Audio Station)
// from state it holds. It is not the NAS and knows only what the client asks.
// Start: dotnet run --project stubs -- PORT ACCOUNT PASSWORD [--https]
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

StubNas nas = new StubNas { Account = args[1], Password = args[2] };
nas.Players.Add(new StubPlayer { Id = "kitchen", Name = "Kitchen", Queue = { "1", "2", "3" }, Index = 0 });
nas.Players.Add(new StubPlayer { Id = "living", Name = "Living room" });
// A 1x1 GIF as the cover of song 1.
nas.Covers["1"] = Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7");
await nas.StartAsync(int.Parse(args[0]), args.Contains("--https"));
Console.WriteLine("Stand-in NAS on 127.0.0.1:" + nas.Port);
await nas.App.WaitForShutdownAsync();

public class StubPlayer
{
    public string Id, Name, State = "stopped", Repeat = "none";
    public List<string> Queue = new List<string>();
    public int? Index;
    public double Position;
    public int Volume = 50;
    public bool Shuffle;
}

public class StubNas : IAsyncDisposable
{
    // Name, path and highest version of each API served.
    private static readonly Dictionary<string, (string Path, int MaxVersion)> apis = new()
    {
        ["SYNO.API.Info"] = ("query.cgi", 1),
        ["SYNO.API.Auth"] = ("auth.cgi", 6),
        ["SYNO.AudioStation.RemotePlayer"] = ("AudioStation/remote_player.cgi", 3),
        ["SYNO.AudioStation.RemotePlayerStatus"] = ("AudioStation/remote_player_status.cgi", 1),
        ["SYNO.AudioStation.Cover"] = ("AudioStation/cover.cgi", 3),
    };

    public string Account = "admin", Password = "admin", OtpCode;
    public List<StubPlayer> Players = new List<StubPlayer>();
    public Dictionary<string, byte[]> Covers = new Dictionary<string, byte[]>();
    public HashSet<string> Sessions = new HashSet<string>();
    public WebApplication App;
    public int Port => new Uri(App.Urls.First()).Port;

    /// <summary>
    /// Serves on 127.0.0.1 at the port (0 picks a free one), over https with a self-signed
    /// certificate made here when asked.
    /// </summary>
    public async Task StartAsync(int port = 0, bool https = false)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => { if (https) l.UseHttps(SelfSigned()); }));
        App = builder.Build();
        App.Map("/webapi/{**path}", (string path, HttpRequest request) => { lock (this) return Answer(path, request.Query); });
        await App.StartAsync();
    }

    public async ValueTask DisposeAsync() => await App.DisposeAsync();

    private static X509Certificate2 SelfSigned()
    {
        CertificateRequest request = new CertificateRequest("CN=127.0.0.1", ECDsa.Create(), HashAlgorithmName.SHA256);
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    }

    private static IResult Ok(object data = null) => Results.Json(new { success = true, data });
    private static IResult Error(int code) => Results.Json(new { success = false, error = new { code } });

    private IResult Answer(string path, IQueryCollection q)
    {
        string api = q["api"], method = q["method"];
        if (!apis.TryGetValue(api ?? "", out var served) || served.Path != path)
            return Error(102);
        if (!int.TryParse(q["version"], out int version) || version < 1 || version > served.MaxVersion)
            return Error(104);
        // Only the names listed in query are answered, unlike DSM, which answers query=ALL with
        // every API it offers. This stub answers query=ALL with no APIs.
        if (api == "SYNO.API.Info" && method == "query")
            return Ok(q["query"].ToString().Split(',').Where(apis.ContainsKey)
                .ToDictionary(name => name, name => new { path = apis[name].Path, minVersion = 1, maxVersion = apis[name].MaxVersion }));
        if (api == "SYNO.API.Auth" && method == "login")
        {
            if (q["account"] != Account || q["passwd"] != Password)
                return Error(400);
            if (OtpCode != null && q["otp_code"] != OtpCode)
                return Error(string.IsNullOrEmpty(q["otp_code"]) ? 403 : 404);
            string sid = Guid.NewGuid().ToString("N");
            Sessions.Add(sid);
            return Ok(new { sid });
        }
        if (!Sessions.Contains(q["_sid"].ToString()))
            return Error(119);
        if (api == "SYNO.API.Auth" && method == "logout")
        {
            Sessions.Remove(q["_sid"]);
            return Ok();
        }
        if (api == "SYNO.AudioStation.Cover" && method == "getsongcover")
            return Covers.TryGetValue(q["id"].ToString(), out byte[] cover) ? Results.Bytes(cover, "image/gif") : Error(100);
        if (api == "SYNO.AudioStation.RemotePlayer" && method == "list")
            return Ok(new { players = Players.Select(p => new { id = p.Id, name = p.Name }) });
        StubPlayer player = Players.Find(p => p.Id == q["id"]);
        if (player == null)
            return Error(101);
        if (api == "SYNO.AudioStation.RemotePlayerStatus" && method == "getstatus")
            return Ok(new
            {
                state = player.State, index = player.Index, position = player.Position, volume = player.Volume,
                play_mode = new { shuffle = player.Shuffle, repeat = player.Repeat },
                song = player.Index is int i ? new { id = player.Queue[i] } : null,
            });
        if (api == "SYNO.AudioStation.RemotePlayer" && method == "control")
            return Control(player, q["action"], q["value"]) ? Ok() : Error(101);
        return Error(103);
    }

    private static bool Control(StubPlayer player, string action, string value)
    {
        switch (action)
        {
            case "play":
                player.State = "playing";
                player.Index ??= player.Queue.Count > 0 ? 0 : null;
                return true;
            case "pause":
                player.State = "pause";
                return true;
            case "stop":
                player.State = "stopped";
                player.Position = 0;
                return true;
            case "next":
            case "prev":
                if (player.Queue.Count > 0)
                    player.Index = ((player.Index ?? 0) + (action == "next" ? 1 : player.Queue.Count - 1)) % player.Queue.Count;
                player.Position = 0;
                return true;
            case "set_volume":
                if (!int.TryParse(value, out int volume) || volume < 0 || volume > 100)
                    return false;
                player.Volume = volume;
                return true;
            case "set_shuffle":
                if (!bool.TryParse(value, out bool shuffle))
                    return false;
                player.Shuffle = shuffle;
                return true;
            case "set_repeat":
                if (value != "none" && value != "all" && value != "one")
                    return false;
                player.Repeat = value;
                return true;
            case "seek":
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double position))
                    return false;
                player.Position = position;
                return true;
        }
        return false;
    }
}
