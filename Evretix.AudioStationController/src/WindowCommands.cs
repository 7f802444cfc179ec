using System.Windows.Input;

namespace Evretix.AudioStationController
{
    /// <summary>
    /// The title bar's commands. The windows dispatch on their names, so these must not change.
    /// </summary>
    public static class WindowCommands
    {
        public static readonly RoutedCommand Maximize = new RoutedCommand("Maximize", typeof(WindowCommands));
        public static readonly RoutedCommand Minimize = new RoutedCommand("Minimize", typeof(WindowCommands));
        public static readonly RoutedCommand Reduce = new RoutedCommand("Reduce", typeof(WindowCommands));
    }
}
