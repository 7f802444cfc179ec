/*
 * Sets the UI culture from the saved Language before anything else, then connects with the
 * arguments that remain once every "--https" is removed. Too few arguments or a failed connect
 * shows a message and exits with code 1, and no window opens. Only a successful connect ties
 * logout to Exit and hands the station to the options window.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using Evretix.AudioStationController.Properties;

namespace Evretix.AudioStationController
{
    /// <summary>
    /// Connects with the command line's SERVER PORT USERNAME PASSWORD [2-STEP-CODE] [--https], then
    /// opens the options window; closing it ends the program and the session.
    /// </summary>
    public partial class App : Application
    {
        private readonly Evretix.SYNO.AudioStation.AudioStation audioStation = new Evretix.SYNO.AudioStation.AudioStation();

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // An unknown culture name in Language makes the CultureInfo constructor throw here,
            // before any message can be shown.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(Settings.Default.Language);
            bool secured = e.Args.Contains("--https");
            // The flag may stand anywhere: "nas 5001 me pw --https 123456" leaves nas, 5001, me,
            // pw, 123456 with secured true.
            string[] args = e.Args.Where(arg => arg != "--https").ToArray();
            if (args.Length < 4)
            {
                MessageBox.Show("Evretix.AudioStationController SERVER PORT USERNAME PASSWORD [2-STEP-CODE] [--https]");
                Shutdown(1);
                return;
            }
            // ElementAtOrDefault gives null when only four arguments remain, and arguments after
            // the fifth are ignored.
            if (!audioStation.Connect(args[0], args[1], args[2], new NetworkCredential("", args[3]).SecurePassword,
                args.ElementAtOrDefault(4), secured, Settings.Default.UnsignedCertificate))
            {
                MessageBox.Show(audioStation.NeedDoubleIdentification ? "A 2-step verification code is needed." : audioStation.LastError);
                Shutdown(1);
                return;
            }
            // This is registered only after a successful connect, so a failed start never tries to
            // log out.
            Exit += (s, a) => audioStation.Disconnect();
            new OptionsWindow(audioStation).Show();
        }
    }
}
