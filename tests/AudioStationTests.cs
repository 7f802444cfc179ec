using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Evretix.SYNO;
using Evretix.SYNO.AudioStation;
using Xunit;

/// <summary>
/// The library's jobs, through AudioStation as the program uses it, against the stand-in NAS.
/// </summary>
public class AudioStationTests : IAsyncLifetime
{
    private readonly StubNas nas = new StubNas { Account = "admin", Password = "secret" };
    /// <summary>
    /// Shuffle true and repeat All differ from the defaults, so a station showing them proves a
    /// poll has been applied.
    /// </summary>
    private readonly StubPlayer kitchen = new StubPlayer { Id = "kitchen", Name = "Kitchen", Queue = { "1", "2", "3" }, Index = 0, Shuffle = true, Repeat = "all" };
    private readonly StubPlayer living = new StubPlayer { Id = "living", Name = "Living room" };

    public Task InitializeAsync()
    {
        nas.Players.Add(kitchen);
        nas.Players.Add(living);
        // Only song 1 gets a cover, so a request for song 2's cover gets the stub's JSON error.
        nas.Covers["1"] = new byte[] { 0x47, 0x49, 0x46 };
        // StartAsync without a port listens on port 0, so the real port is read from nas.Port
        // after the start.
        return nas.StartAsync();
    }

    public async Task DisposeAsync() => await nas.DisposeAsync();

    private static SecureString Secure(string text) => new NetworkCredential("", text).SecurePassword;

    /// <summary>
    /// The port override lets a test aim at a port where nothing listens.
    /// </summary>
    private bool Connect(AudioStation station, string password = "secret", string code = null, int? port = null)
    {
        return station.Connect("127.0.0.1", (port ?? nas.Port).ToString(), "admin", Secure(password), code, false, false);
    }

    private AudioStation Connected()
    {
        AudioStation station = new AudioStation();
        Assert.True(Connect(station), station.LastError);
        return station;
    }

    /// <summary>
    /// The check runs up to 100 times with 50 ms pauses, about 5 s. The last assert checks once
    /// more so that a timeout fails the test.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(50);
        Assert.True(condition());
    }

    [Fact]
    public void Connect_SucceedsWithTheRightPasswordOnly()
    {
        AudioStation station = new AudioStation();
        Assert.True(Connect(station));
        // A successful connect leaves LastError empty, not null.
        Assert.Equal("", station.LastError);

        AudioStation wrong = new AudioStation();
        Assert.False(Connect(wrong, "wrong"));
        Assert.Equal("No such account or incorrect password", wrong.LastError);
        Assert.False(wrong.NeedDoubleIdentification);
    }

    [Fact]
    public void Connect_AsksForTheTwoStepCodeThenSucceedsWithIt()
    {
        // With OtpCode set, a login without a code gets 403, which sets NeedDoubleIdentification,
        // and a wrong code gets 404.
        nas.OtpCode = "123456";
        AudioStation station = new AudioStation();
        Assert.False(Connect(station));
        Assert.True(station.NeedDoubleIdentification);
        Assert.False(Connect(station, code: "000000"));
        Assert.Equal("Failed to authenticate 2-step verification code", station.LastError);
        Assert.True(Connect(station, code: "123456"));
    }

    [Fact]
    public void Connect_WhereNothingListens_FailsWithLastErrorAndAsksForNoCode()
    {
        // Binding port 0 and stopping the listener at once yields a port on which nothing is
        // likely to listen, so the connect fails before any DSM reply.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        AudioStation station = new AudioStation();
        Assert.False(Connect(station, port: port));
        Assert.NotEmpty(station.LastError);
        Assert.False(station.NeedDoubleIdentification);
    }

    [Fact]
    public async Task Connect_OverHttpsAcceptsAnUnsignedCertificateOnlyWhenAsked()
    {
        // The second NAS shares the kitchen object, so Play through it shows on kitchen.State.
        await using StubNas secure = new StubNas { Account = "admin", Password = "secret", Players = { kitchen } };
        await secure.StartAsync(https: true);
        string port = secure.Port.ToString();

        AudioStation accepting = new AudioStation();
        Assert.True(accepting.Connect("127.0.0.1", port, "admin", Secure("secret"), null, true, true), accepting.LastError);
        Assert.True(accepting.Play());
        Assert.Equal("playing", kitchen.State);

        // The acceptance above is that link's own: a second one still refuses the certificate.
        AudioStation refusing = new AudioStation();
        // Without acceptance the default certificate check rejects the self-signed certificate,
        // and the connect fails.
        Assert.False(refusing.Connect("127.0.0.1", port, "admin", Secure("secret"), null, true, false));
        Assert.NotEmpty(refusing.LastError);
    }

    [Fact]
    public void Disconnect_EndsTheSessionAndLaterCommandsFail()
    {
        // With Index null the status has no song.
        kitchen.Index = null; // no song: the poll goes on until it is cancelled
        AudioStation station = Connected();
        Thread.Sleep(250); // the poll is between two passes
        Assert.True(station.Disconnect());
        // An empty Sessions set shows that the logout reached the stub.
        Assert.Empty(nas.Sessions);
        Assert.False(station.Play());
        // The stub answers 119 to any request whose _sid is not among its sessions.
        Assert.Equal("SID not found", station.LastError);

        // Connecting again polls again, while the cancelled poll is still ending.
        kitchen.Index = 0;
        Assert.True(Connect(station), station.LastError);
        WaitFor(() => station.RepeatMode == Repeat.All);
    }

    [Fact]
    public void Commands_ReachTheCurrentPlayer()
    {
        AudioStation station = Connected();
        Assert.True(station.Play());
        Assert.Equal("playing", kitchen.State);
        Assert.True(station.Next());
        // Next moves the index from 0 to 1.
        Assert.Equal(1, kitchen.Index);
        Assert.True(station.SeekTrack(42.5));
        Assert.Equal(42.5, kitchen.Position);
        Assert.True(station.Previous());
        // Prev adds Count - 1 modulo Count: (1 + 2) % 3 = 0. It also resets the position, as the
        // next assert checks.
        Assert.Equal(0, kitchen.Index);
        Assert.Equal(0, kitchen.Position);
        Assert.True(station.Pause());
        Assert.Equal("pause", kitchen.State);
        Assert.True(station.SetVolume(30));
        Assert.Equal(30, kitchen.Volume);
        // Muting shows at the stub as volume 0.
        Assert.True(station.SetMute(true));
        Assert.Equal(0, kitchen.Volume);
        Assert.True(station.SetShuffle(false));
        Assert.False(kitchen.Shuffle);
        Assert.True(station.SetRepeat(Repeat.One));
        Assert.Equal("one", kitchen.Repeat);
        Assert.True(station.Stop());
        Assert.Equal("stopped", kitchen.State);
    }

    [Fact]
    public void Toggles_FollowThePolledState()
    {
        AudioStation station = Connected();
        // The poll applies the state, then shuffle, then repeat.
        WaitFor(() => station.RepeatMode == Repeat.All);
        Assert.True(station.IsStopped);
        Assert.False(station.IsPlaying);

        // Each toggle starts from the polled value: stopped goes to play, shuffle true goes to
        // false, and All goes to One.
        Assert.True(station.TogglePlayPause());
        Assert.Equal("playing", kitchen.State);
        Assert.True(station.ToggleShuffle());
        Assert.False(kitchen.Shuffle);
        Assert.True(station.ToggleRepeatMode());
        Assert.Equal("one", kitchen.Repeat);
    }

    [Fact]
    public void Players_AreListedAndChosenById()
    {
        AudioStation station = Connected();
        // Players are listed in the order they were added to the stub, and the first one is
        // current by default.
        Assert.Equal(new[] { "Kitchen", "Living room" }, station.AvailablePlayers.Select(p => p.Name));
        Assert.Equal("kitchen", station.CurrentPlayer.Id);

        Assert.True(station.SetCurrentPlayer("living"));
        Assert.True(station.Play());
        Assert.Equal("playing", living.State);
        Assert.Equal("stopped", kitchen.State);
        // Player equality is by Id, so the chosen player is found in a newly read list.
        Assert.Contains(station.CurrentPlayer, station.AvailablePlayers);

        // An id the stub doesn't list makes the call return false and fill LastError.
        Assert.False(station.SetCurrentPlayer("garage"));
        Assert.NotEmpty(station.LastError);
    }

    [Fact]
    public void StatusAndCover_AreReadThroughTheOfferedApis()
    {
        DsmApi api = new DsmApi { Server = "127.0.0.1", Port = nas.Port.ToString(), Username = "admin", Password = Secure("secret") };
        api.Connect(new[] { "SYNO.API.Auth", "SYNO.AudioStation.RemotePlayerStatus", "SYNO.AudioStation.Cover", "SYNO.AudioStation.Missing" });
        Assert.True(api.IsConnected);
        // The Info reply leaves out the unknown name, so the Hashtable indexer gives null.
        Assert.Null(api.Apis["SYNO.AudioStation.Missing"]);
        RemotePlayerStatus status = (RemotePlayerStatus)api.Apis["SYNO.AudioStation.RemotePlayerStatus"];
        Cover cover = (Cover)api.Apis["SYNO.AudioStation.Cover"];

        kitchen.State = "pause";
        kitchen.Index = 1;
        kitchen.Position = 12.5;
        kitchen.Volume = 70;
        // The stub does not read the additional list.
        status.GetStatus(new[] { "song_tag" }, new Player { Id = "kitchen" });
        Assert.Equal(1, status.Index);
        Assert.Equal(PlayerStatus.Paused, status.Status);
        Assert.True(status.PlayMode.Shuffle);
        Assert.Equal(Repeat.All, status.PlayMode.Repeat);
        Assert.Equal(12.5, status.Position);
        Assert.Equal(70, status.Volume);
        // Index 1 selects Queue[1], which is "2".
        Assert.Equal("2", status.Song.Id);

        // Any state other than playing or pause counts as stopped.
        kitchen.State = "transitioning";
        status.GetStatus(new[] { "song_tag" }, new Player { Id = "kitchen" });
        Assert.Equal(PlayerStatus.Stopped, status.Status);

        // The living room player has no Index, so both Index and Song come back null.
        status.GetStatus(new[] { "song_tag" }, new Player { Id = "living" });
        Assert.Null(status.Index);
        Assert.Null(status.Song);

        Assert.Equal(nas.Covers["1"], cover.GetSongLargeCoverHR("1"));
        // Song 2 has no cover, so the reply starts with '{' and is parsed, and error 100 is
        // thrown.
        Assert.Throws<DsmApiException>(() => cover.GetSongLargeCoverHR("2"));
    }
}
