using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Evretix.SYNO
{
    public enum Repeat { None, All, One }

    public enum PlayerStatus { Stopped, Paused, Playing }

    public class Player
    {
        public string Id { get; set; }
        public string Name { get; set; }

        // Equal by id, so a list read later still finds the current player.
        public override bool Equals(object obj) => obj is Player other && other.Id == Id;
        public override int GetHashCode() => Id?.GetHashCode() ?? 0;
    }

    public class Song
    {
        public string Id { get; set; }
    }

    public class PlayMode
    {
        public bool Shuffle { get; set; }
        public Repeat Repeat { get; set; }
    }

    /// <summary>
    /// SYNO.AudioStation.RemotePlayer: lists the players and sends commands to the current one.
    /// </summary>
    public class RemotePlayer : Api
    {
        private Player currentPlayer;

        public List<Player> Players => Request("list", "type", "all")["players"]
            .Select(p => new Player { Id = (string)p["id"], Name = (string)p["name"] }).ToList();

        /// <summary>
        /// The first listed player until one is chosen.
        /// </summary>
        public Player CurrentPlayer
        {
            get => currentPlayer ?? (currentPlayer = Players.FirstOrDefault());
            set => currentPlayer = value;
        }

        public void SetPlayer(string id)
        {
            CurrentPlayer = Players.Find(p => p.Id == id) ?? throw new DsmApiException(DsmApiException.TransportError, "No player " + id);
        }

        public void Play() => Control("play");
        public void Pause() => Control("pause");
        public void Stop() => Control("stop");
        public void Next() => Control("next");
        public void Previous() => Control("prev");
        public void SetVolume(int volume) => Control("set_volume", volume.ToString(CultureInfo.InvariantCulture));
        public void SetShuffle(bool shuffle) => Control("set_shuffle", shuffle ? "true" : "false");
        public void SetRepeat(Repeat repeat) => Control("set_repeat", repeat.ToString().ToLowerInvariant());
        public void Seek(double position) => Control("seek", position.ToString(CultureInfo.InvariantCulture));

        private void Control(string action, string value = null)
        {
            Request("control", "id", CurrentPlayer?.Id, "action", action, "value", value);
        }
    }

    /// <summary>
    /// SYNO.AudioStation.RemotePlayerStatus: the state of a player, as of the last GetStatus.
    /// </summary>
    public class RemotePlayerStatus : Api
    {
        public int? Index { get; private set; }
        public PlayerStatus Status { get; private set; }
        public PlayMode PlayMode { get; private set; }
        public double Position { get; private set; }
        public Song Song { get; private set; }
        public int Volume { get; private set; }

        public void GetStatus(string[] additional, Player player)
        {
            JToken data = Request("getstatus", "id", player?.Id, "additional", string.Join(",", additional));
            string state = (string)data["state"];
            Index = (int?)data["index"];
            Status = state == "playing" ? PlayerStatus.Playing : state == "pause" ? PlayerStatus.Paused : PlayerStatus.Stopped;
            PlayMode = new PlayMode
            {
                Shuffle = (bool)data["play_mode"]["shuffle"],
                Repeat = (Repeat)Enum.Parse(typeof(Repeat), (string)data["play_mode"]["repeat"], true),
            };
            Position = (double)data["position"];
            Volume = (int)data["volume"];
            // The same song keeps its object, so a listener that compares tracks sees no change.
            string songId = (string)(data["song"] as JObject)?["id"];
            Song = songId == null ? null : songId == Song?.Id ? Song : new Song { Id = songId };
        }
    }

    /// <summary>
    /// SYNO.AudioStation.Cover: album art of songs.
    /// </summary>
    public class Cover : Api
    {
        /// <summary>
        /// The image bytes; a song without a cover gets a JSON error reply, thrown here.
        /// </summary>
        public byte[] GetSongLargeCoverHR(string id)
        {
            byte[] reply = Link.Get(this, "getsongcover", new[] { "id", id });
            if (reply.FirstOrDefault() == '{')
                DsmApi.Parse(reply);
            return reply;
        }
    }
}
