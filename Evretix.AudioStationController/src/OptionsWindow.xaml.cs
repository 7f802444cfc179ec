/*
 * A settings window for an AudioStation player. The constructor makes the player the data context
 * and shows the assembly version. Title-bar commands are dispatched by routed command name, and
 * whether they are enabled depends on IsMaximized and IsNotMaximized, which the StateChanged
 * handler re-announces through PropertyChanged. The header drags the window, double-clicking
 * toggles maximize, and OK saves application settings before closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Evretix.Common;

namespace Evretix.AudioStationController
{
    /// <summary>
    /// Logique d'interaction pour OptionsWindow.xaml
    /// </summary>
    public partial class OptionsWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Computed from WindowState with no backing field, so listeners only hear of changes
        /// through winOptions_StateChanged.
        /// </summary>
        public bool IsMaximized
        {
            get { return WindowState == WindowState.Maximized; }
        }

        public bool IsNotMaximized
        {
            get { return WindowState != WindowState.Maximized; }
        }

        public Evretix.SYNO.AudioStation.AudioStation AudioPlayer
        {
            get;
            set;
        }

        public RegisterAtStartup StartWithWindows
        {
            get { return RegisterAtStartup.Instance; }
        }
        /// <summary>
        /// The AvailableLanguages setting string is parsed again on every read, so each get builds
        /// a new list.
        /// </summary>
        public System.Collections.Generic.IList<System.Globalization.CultureInfo> AvailableLanguages
        {
            get { return CultureInfoManager.CultureInfoListFromCultureInfoString(Properties.Settings.Default.AvailableLanguages); }
        }

        public OptionsWindow(Evretix.SYNO.AudioStation.AudioStation audioPlayer)
        {
            this.AudioPlayer = audioPlayer;
            // This is set before InitializeComponent, so the elements it creates inherit the
            // player as their data context from the start.
            this.DataContext = this.AudioPlayer;
            InitializeComponent();
            lblAppVersion.Content = Evretix.AudioStationController.Localization.OptionsWindow.Version + " " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        #region Commands Management

        /// <summary>
        /// Dispatches on the command's Name string, and names not listed do nothing.
        /// </summary>
        private void WindowCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            switch (((RoutedCommand)e.Command).Name)
            {
                case "Close":
                    Close();
                    break;
                case "Maximize":
                    WindowState = WindowState.Maximized;
                    break;
                // "Minimize" restores the window to Normal, while minimizing to the taskbar is
                // "Reduce".
                case "Minimize":
                    WindowState = WindowState.Normal;
                    break;
                case "Reduce":
                    WindowState = System.Windows.WindowState.Minimized;
                    break;
            }
        }

        /// <summary>
        /// Maximize is enabled only when not maximized and Minimize only when maximized, so one of
        /// the two is enabled at a time. All other commands are always enabled.
        /// </summary>
        private void WindowCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            switch (((RoutedCommand)e.Command).Name)
            {
                case "Maximize":
                    e.CanExecute = IsNotMaximized;
                    break;
                case "Minimize":
                    e.CanExecute = IsMaximized;
                    break;
                default:
                    e.CanExecute = true;
                    break;
            }
        }

        #endregion

        #region Header Evenements Management

        private void winOptions_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Grid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click flips between maximized and normal, and a single click is left to the
            // header's drag handler.
            if (e.ClickCount == 2)
                WindowState = IsMaximized ? WindowState.Normal : WindowState.Maximized;
        }

        #endregion

        #region Footer Events Management

        private void lnkEvretix_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the link's absolute URI with the system's default handler, and Handled stops
            // further navigation.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        #endregion

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Settings are persisted only here, so closing through the Close command does not save
            // them.
            Properties.Settings.Default.Save();
            Close();
        }

        private void winOptions_StateChanged(object sender, EventArgs e)
        {
            // Both properties derive from WindowState, so both are raised on every state change.
            NotifyPropertyChanged("IsNotMaximized");
            NotifyPropertyChanged("IsMaximized");
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        #endregion
    }
}
