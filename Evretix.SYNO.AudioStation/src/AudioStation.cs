/*
 * Wraps a DSM connection to monitor and control a remote audio player. Connect copies the server
 * settings onto one DsmApi link and, once connected, starts a BackgroundWorker that polls
 * RemotePlayerStatus about every 500 ms. The poller copies each reported state into
 * change-notifying properties. The command methods look up the remote player API by name on each
 * call and send one request. They report a DsmApiException by setting LastError and returning
 * false. SetVolume and the poller share a volatile flag so that a volume change in flight is not
 * overwritten by a poll.
 */
using Evretix.Common;
using Evretix.SYNO;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;
using System.Windows.Media.Imaging;

namespace Evretix.SYNO.AudioStation
{
    /// <summary>
    /// Public state is exposed through INotifyPropertyChanged properties with private setters, so
    /// the polling loop is what keeps most of them current; the command methods never set them
    /// directly.
    /// </summary>
    public class AudioStation : INotifyPropertyChanged
    {
        #region Variables

        /// <summary>
        /// The single connection for this instance; every member reads its APIs from the Apis table
        /// by the names that Connect requested.
        /// </summary>
        readonly DsmApi apiLink = new DsmApi();
        /// <summary>
        /// Replaced with a fresh worker on each successful Connect; Disconnect cancels whichever
        /// worker is current.
        /// </summary>
        private BackgroundWorker statusUpdater = new BackgroundWorker();
        /// <summary>
        /// Written on the caller's thread by SetVolume and read on the worker thread by the poll
        /// loop, hence volatile; while true, polls leave IsMuted and PlayerVolume alone.
        /// </summary>
        private volatile bool pauseVolumeUpdateDueToChange;
        /// <summary>
        /// These three flags are set only through the PlayerStatus setter. The playerStatus
        /// initializer does not run that setter, so all three read false until the first poll
        /// delivers a status.
        /// </summary>
        private bool isPlaying;
        private bool isPaused;
        private bool isStopped;
        private bool isMuted;
        private bool isShuffled;
        private Repeat repeatMode;
        /// <summary>
        /// Holds the last unmuted level; it survives muting and is what SetMute(false) sends back
        /// to the server.
        /// </summary>
        private int playerVolume;
        private double trackPosition;
        private PlayerStatus playerStatus = PlayerStatus.Stopped;
        private Song currentTrack;
        private BitmapImage currentAlbumArt;
        private string lastError = "";
        private bool needDoubleIdentification;

        #endregion Variables

        #region Properties

        /// <summary>
        /// Write-only fan-out: each flag setter raises only when its value changes. For example,
        /// going from Playing to Paused raises IsPlaying and IsPaused but not IsStopped.
        /// </summary>
        private PlayerStatus PlayerStatus
        {
            set
            {
                playerStatus = value;
                IsPlaying = playerStatus == PlayerStatus.Playing;
                IsPaused = playerStatus == PlayerStatus.Paused;
                IsStopped = playerStatus == PlayerStatus.Stopped;
            }
        }

        public bool IsPlaying
        {
            get => isPlaying;
            private set
            {
                if (value != isPlaying)
                {
                    isPlaying = value;
                    NotifyPropertyChanged("IsPlaying");
                }
            }
        }

        public bool IsPaused
        {
            get => isPaused;
            private set
            {
                if (value != isPaused)
                {
                    isPaused = value;
                    NotifyPropertyChanged("IsPaused");
                }
            }
        }

        public bool IsStopped
        {
            get => isStopped;
            private set
            {
                if (value != isStopped)
                {
                    isStopped = value;
                    NotifyPropertyChanged("IsStopped");
                }
            }
        }

        /// <summary>
        /// Changes only local state and sends nothing to the server (SetMute does that).
        /// PlayerVolume is also raised because its getter depends on this flag.
        /// </summary>
        public bool IsMuted
        {
            get => isMuted;
            set
            {
                if (value != isMuted)
                {
                    isMuted = value;
                    NotifyPropertyChanged("IsMuted");
                    NotifyPropertyChanged("PlayerVolume");
                }
            }
        }

        public bool IsShuffled
        {
            get => isShuffled;
            private set
            {
                if (value != isShuffled)
                {
                    isShuffled = value;
                    NotifyPropertyChanged("IsShuffled");
                }
            }
        }

        public Repeat RepeatMode
        {
            get => repeatMode;
            private set
            {
                if (value != repeatMode)
                {
                    repeatMode = value;
                    NotifyPropertyChanged("RepeatMode");
                }
            }
        }

        public int PlayerVolume
        {
            // Reads 0 while muted, without touching the stored level.
            get => IsMuted ? 0 : playerVolume;
            set
            {
                // Ignored while muted, so the stored level is kept. There is no equality check, so
                // every unmuted poll raises PlayerVolume even when the value is unchanged.
                if (!IsMuted)
                {
                    playerVolume = value;
                    NotifyPropertyChanged("PlayerVolume");
                }
            }
        }

        public double TrackPosition
        {
            get => trackPosition;
            private set
            {
                // Equals is used rather than !=, so a repeated NaN position counts as unchanged
                // and raises nothing.
                if (!value.Equals(trackPosition))
                {
                    trackPosition = value;
                    NotifyPropertyChanged("TrackPosition");
                }
            }
        }

        public Song CurrentTrack
        {
            get => currentTrack;
            private set
            {
                // The cover is fetched before CurrentTrack is raised, so handlers of CurrentTrack
                // already see the matching CurrentTrackAlbumArt.
                if (value != currentTrack)
                {
                    currentTrack = value;
                    // A null track passes a null id to GetCover; the result is whatever the Cover
                    // API and ImageHelper produce for it, or null on a DsmApiException.
                    CurrentTrackAlbumArt = GetCover(currentTrack?.Id);
                    NotifyPropertyChanged("CurrentTrack");
                }
            }
        }

        public BitmapImage CurrentTrackAlbumArt
        {
            get => currentAlbumArt;
            private set
            {
                if (value != currentAlbumArt)
                {
                    currentAlbumArt = value;
                    NotifyPropertyChanged("CurrentTrackAlbumArt");
                }
            }
        }

        public bool NeedDoubleIdentification
        {
            get => needDoubleIdentification;
            private set
            {
                if (value != needDoubleIdentification)
                {
                    needDoubleIdentification = value;
                    NotifyPropertyChanged("NeedDoubleIdentification");
                }
            }
        }

        public string LastError
        {
            get => lastError;
            private set
            {
                if (value != lastError)
                {
                    lastError = value;
                    NotifyPropertyChanged("LastError");
                }
            }
        }

        /// <summary>
        /// Unlike the other members, this checks for a null or empty Apis table first. Any failure
        /// yields null.
        /// </summary>
        public Player CurrentPlayer
        {
            get
            {
                if (apiLink.Apis != null && apiLink.Apis.Count != 0)
                {
                    if (apiLink.Apis["SYNO.AudioStation.RemotePlayer"] is RemotePlayer api)
                    {
                        try
                        {
                            return api.CurrentPlayer;
                        }
                        catch (DsmApiException ex)
                        {
                            LastError = ex.Message;
                            Trace.WriteLine(ex.Message);
                        }
                    }
                }
                return null;
            }
            set
            {
                if (apiLink.Apis != null && apiLink.Apis.Count != 0)
                {
                    if (apiLink.Apis["SYNO.AudioStation.RemotePlayer"] is RemotePlayer api)
                    {
                        try
                        {
                            api.CurrentPlayer = value;
                            // Raised only after the assignment went through without a
                            // DsmApiException.
                            NotifyPropertyChanged("CurrentPlayer");
                        }
                        catch (DsmApiException ex)
                        {
                            LastError = ex.Message;
                            Trace.WriteLine(ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each read goes through api.Players. The result is null when the remote player API is
        /// absent or the call fails.
        /// </summary>
        public List<Player> AvailablePlayers
        {
            get
            {
                List<Player> players = null;
                if (apiLink.Apis["SYNO.AudioStation.RemotePlayer"] is RemotePlayer api)
                {
                    try
                    {
                        players = api.Players;
                    }
                    catch (DsmApiException ex)
                    {
                        LastError = ex.Message;
                        Trace.WriteLine(ex.Message);
                    }
                }
                return players;
            }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Returns true only when the link reports connected and the RemotePlayer API is in the
        /// table. A 403 error sets NeedDoubleIdentification and returns false without touching
        /// LastError; other DsmApiExceptions are recorded in LastError. Exceptions of other types
        /// propagate to the caller.
        /// </summary>
        public bool Connect(string server, string port, string username, SecureString password, string doubleCode, bool secured, bool acceptNotSignedCertificate)
        {
            try
            {
                apiLink.Server = server;
                apiLink.Port = port;
                apiLink.Username = username;
                apiLink.Password = password;
                apiLink.DoubleCode = doubleCode;
                apiLink.Secured = secured;
                apiLink.AcceptNotSignedCertificate = acceptNotSignedCertificate;
                // These four names are the only keys that the rest of the class looks up in
                // apiLink.Apis.
                apiLink.Connect(new[] { "SYNO.API.Auth", "SYNO.AudioStation.RemotePlayer", "SYNO.AudioStation.RemotePlayerStatus", "SYNO.AudioStation.Cover" });

                if (apiLink.IsConnected)
                {
                    if (apiLink.Apis["SYNO.AudioStation.RemotePlayer"] is RemotePlayer remPl)
                    {
                        // Polling starts only once the link is up and the remote player API is
                        // present. Each connect polls with a worker of its own: one cancelled by
                        // Disconnect may still be ending its pass, and one still polling stops here.
                        if (statusUpdater.IsBusy)
                            statusUpdater.CancelAsync();
                        statusUpdater = new BackgroundWorker();
                        statusUpdater.WorkerSupportsCancellation = true;
                        statusUpdater.DoWork += StatusUpdater_DoWork;
                        statusUpdater.RunWorkerAsync();

                        // Clears any error left over from an earlier failed attempt.
                        LastError = string.Empty;

                        // The value is discarded; only the work done by the Players getter is
                        // wanted here.
                        _ = remPl.Players;

                        return true;
                    }
                }
            }
            catch (DsmApiException ex)
            {
                if (ex.ErrorCode == 403)
                {
                    NeedDoubleIdentification = true;
                    return false;
                }
                else
                {
                    LastError = ex.Message;
                    Trace.WriteLine(ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Cancellation is only checked at the top of each poll pass, so a status request may still
        /// complete after apiLink.Disconnect returns.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                statusUpdater.CancelAsync();
                return apiLink.Disconnect();
            }
            catch (DsmApiException ex)
            {
                LastError = ex.Message;
                Trace.WriteLine(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Every command below follows the same shape: one request, then true. A DsmApiException
        /// becomes LastError plus false. Local state changes only when the next poll reports it.
        /// </summary>
        public bool Pause()
        {
            if (apiLink.Apis["SYNO.AudioStation.RemotePlayer"] is RemotePlayer api)
            {
                try
                {
                    api.Pause();
                    return true;
                }
                catch (DsmApiException ex)
                {
                    LastError = ex.Message;
                    Trace.WriteLine(ex.Message);
                }
            }
            return false;
        }

        public bool Play()
        {
            if (apiLink.Apis["SYNO.AudioStation.RemotePlayer"] is RemotePlayer api)
            {
                try
                {
                    api.Play();
                    return true;
                }
                catch (DsmApiException ex)
                {
                    LastError = ex.Message;
                    Trace.WriteLine(ex.Message);
                }
            }
            return false;
        }

        public bool TogglePlayPause()
        {
            // Decides from IsPlaying as last polled, so the choice can lag the server by up to one
            // poll interval. Both Paused and Stopped lead to Play.
            return IsPlaying ? Pause() : Play();
        }

        public bool Previous()
        {
            if (apiLink.Apis["SYNO.AudioStation.RemotePlayer"] is RemotePlayer api)
            {
                try
                {
                    api.Previous();
                    return true;
                }
                catch (DsmApiException ex)
                {
                    LastError = ex.Message;
                    Trace.WriteLine(ex.Message);
                }
            }
            return false;
        }

        public bool Next()
        {
            if (apiLink.Apis["SYNO.AudioStation.RemotePlayer"] is RemotePlayer api)
            {
                try
                {
                    api.Next();
                    return true;
                }
                catch (DsmApiException ex)
                {
                    LastError = ex.Message;
                    Trace.WriteLine(ex.Message);
                }
            }
            return false;
        }

        public bool Stop()
        {
            if (apiLink.Apis["SYNO.AudioStation.RemotePlayer"] is RemotePlayer api)
            {
                try
                {
                    api.Stop();
                    return true;
                }
                catch (DsmApiException ex)
                {
                    LastError = ex.Message;
                    Trace.WriteLine(ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Unmuting sends the stored playerVolume and muting sends 0. For example, with
        /// playerVolume at 40, SetMute(true) sends 0, and a later poll sees 0 and sets IsMuted.
        /// SetMute(false) then sends 40 again.
        /// </summary>
        public bool SetMute(bool muted)
        {
            if (apiLink.Apis["SYNO.AudioStation.RemotePlayer"] is RemotePlayer api)
            {
                try
                {
                    if (!muted)
                        api.SetVolume(playerVolume);
                    else
                        api.SetVolume(0);
                    return true;
                }
                catch (DsmApiException ex)
                {
                    LastError = ex.Message;
                    Trace.WriteLine(ex.Message);
                }
            }
            return false;
        }

        public bool ToggleMute()
        {
            // Based on the local IsMuted, which follows the last poll.
            return SetMute(!IsMuted);
        }

        public bool SetShuffle(bool shuffled)
        {
            if (apiLink.Apis["SYNO.AudioStation.RemotePlayer"] is RemotePlayer api)
            {
                try
                {
                    api.SetShuffle(shuffled);
                    return true;
                }
                catch (DsmApiException ex)
                {
                    LastError = ex.Message;
                    Trace.WriteLine(ex.Message);
                }
            }
            return false;
        }

        public bool ToggleShuffle()
        {
            // Based on IsShuffled as last polled.
            return SetShuffle(!IsShuffled);
        }

        public bool SetRepeat(Repeat repeatMode)
        {
            if (apiLink.Apis["SYNO.AudioStation.RemotePlayer"] is RemotePlayer api)
            {
                try
                {
                    api.SetRepeat(repeatMode);
                    return true;
                }
                catch (DsmApiException ex)
                {
                    LastError = ex.Message;
                    Trace.WriteLine(ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Cycles None → All → One → None. Any other Repeat value sends nothing and returns false.
        /// </summary>
        public bool ToggleRepeatMode()
        {
            bool success = false;
            switch (RepeatMode)
            {
                case Repeat.None:
                    success = SetRepeat(Repeat.All);
                    break;

                case Repeat.All:
                    success = SetRepeat(Repeat.One);
                    break;

                case Repeat.One:
                    success = SetRepeat(Repeat.None);
                    break;
            }
            return success;
        }

        public bool SeekTrack(double position)
        {
            if (apiLink.Apis["SYNO.AudioStation.RemotePlayer"] is RemotePlayer api)
            {
                try
                {
                    // The position is passed to Seek unchanged, in whatever unit that API expects.
                    api.Seek(position);
                    return true;
                }
                catch (DsmApiException ex)
                {
                    LastError = ex.Message;
                    Trace.WriteLine(ex.Message);
                }
            }
            return false;
        }

        public bool SetVolume(int volume)
        {
            // Serializes concurrent SetVolume calls so one call cannot clear the flag while
            // another is still sending. The poll loop does not take this lock; it reads only the
            // flag.
            lock (this)
            {
                if (apiLink.Apis["SYNO.AudioStation.RemotePlayer"] is RemotePlayer api)
                {
                    try
                    {
                        // Set before sending, so a poll that completes meanwhile does not write
                        // the old server volume into PlayerVolume.
                        pauseVolumeUpdateDueToChange = true;
                        api.SetVolume(volume);
                        pauseVolumeUpdateDueToChange = false;
                        return true;
                    }
                    catch (DsmApiException ex)
                    {
                        // Cleared on failure as well; otherwise polls would stop updating the
                        // volume for good.
                        pauseVolumeUpdateDueToChange = false;
                        LastError = ex.Message;
                        Trace.WriteLine(ex.Message);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Selects the player by id; unlike the CurrentPlayer setter, this raises no notification.
        /// </summary>
        public bool SetCurrentPlayer(string playerID)
        {
            if (apiLink.Apis["SYNO.AudioStation.RemotePlayer"] is RemotePlayer api)
            {
                try
                {
                    api.SetPlayer(playerID);
                    return true;
                }
                catch (DsmApiException ex)
                {
                    LastError = ex.Message;
                    Trace.WriteLine(ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on the worker thread, so all property events it causes fire off the UI thread. The
        /// loop ends on cancellation or on the first DsmApiException, which is recorded in
        /// LastError; polling then stays stopped until the next Connect.
        /// </summary>
        private void StatusUpdater_DoWork(object sender, DoWorkEventArgs e)
        {
            if (apiLink.Apis["SYNO.AudioStation.RemotePlayer"] is RemotePlayer plApi)
            {
                if (apiLink.Apis["SYNO.AudioStation.RemotePlayerStatus"] is RemotePlayerStatus stApi)
                {
                    try
                    {
                        while (true)
                        {
                            // Checked before each request; cancellation takes effect within about
                            // one request plus one 500 ms sleep.
                            if (sender is BackgroundWorker worker && worker.CancellationPending)
                                break;

                            // Asks for three info fields for the player currently selected.
                            // plApi.CurrentPlayer is read on every pass, so switching players
                            // takes effect on the next poll.
                            stApi.GetStatus(new[] { "song_tag", "song_audio", "subplayer_volume" }, plApi.CurrentPlayer);

                            // A null Index is treated as no usable status, and all properties keep
                            // their previous values.
                            if (stApi.Index != null)
                            {
                                PlayerStatus = stApi.Status;
                                IsShuffled = stApi.PlayMode.Shuffle;
                                RepeatMode = stApi.PlayMode.Repeat;
                                TrackPosition = stApi.Position;
                                // If the track changed, this fetches the cover synchronously on
                                // the worker thread, which delays the rest of this pass.
                                CurrentTrack = stApi.Song;

                                if (!pauseVolumeUpdateDueToChange)
                                {
                                    // IsMuted is set before PlayerVolume so the setter sees the
                                    // new mute state. A reported 0 marks the player muted and
                                    // leaves the stored level intact.
                                    IsMuted = stApi.Volume == 0;
                                    PlayerVolume = stApi.Volume;
                                }
                            }

                            System.Threading.Thread.Sleep(500);
                        }
                    }
                    catch (DsmApiException ex)
                    {
                        LastError = ex.Message;
                        Trace.WriteLine(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Converts the cover bytes through ImageHelper. Returns null when the Cover API is absent
        /// or the request throws a DsmApiException. It is called from the CurrentTrack setter, so
        /// it normally runs on the polling thread.
        /// </summary>
        private BitmapImage GetCover(string id)
        {
            if (apiLink.Apis["SYNO.AudioStation.Cover"] is Cover api)
            {
                try
                {
                    return ImageHelper.BitmapImageFromByteArray(api.GetSongLargeCoverHR(id));
                }
                catch (DsmApiException ex)
                {
                    LastError = ex.Message;
                    Trace.WriteLine(ex.Message);
                }
            }
            return null;
        }
        #endregion Methods

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Handlers run synchronously on whichever thread set the property, including the polling
        /// worker.
        /// </summary>
        private void NotifyPropertyChanged(string info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }
        #endregion Events
    }
}
