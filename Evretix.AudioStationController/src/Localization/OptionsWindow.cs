using System.Resources;

namespace Evretix.AudioStationController.Localization
{
    /// <summary>
    /// The strings of OptionsWindow.resx, in the UI culture.
    /// </summary>
    internal static class OptionsWindow
    {
        private static readonly ResourceManager resources = new ResourceManager(typeof(OptionsWindow));

        public static string Version => resources.GetString("Version");
    }
}
