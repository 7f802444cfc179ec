/*
 * Keeps the user-scoped settings in ApplicationSettingsBase's store through its string-keyed
 * indexer, each one starting from the default in its attribute. Every caller goes through the
 * single Default instance, so the startup code and the options window read and write the same
 * values.
 */
using System.Configuration;

namespace Evretix.AudioStationController.Properties
{
    /// <summary>
    /// The user's settings; the options window binds them and only its OK saves them.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that reads and writes from several threads are
        /// locked.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The cultures that the program ships resources for, separated by ';'.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("en")]
        public string AvailableLanguages
        {
            // The key must equal the property name, or the base indexer throws
            // SettingsPropertyNotFoundException.
            get => (string)this["AvailableLanguages"];
            set => this["AvailableLanguages"] = value;
        }

        /// <summary>
        /// App turns this into a CultureInfo at startup, so it must name a culture .NET knows.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("en")]
        public string Language
        {
            get => (string)this["Language"];
            set => this["Language"] = value;
        }

        /// <summary>
        /// Boolean defaults are given as the strings "True" and "False" and are converted to bool
        /// by the base class.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool TrackInformation
        {
            get => (bool)this["TrackInformation"];
            set => this["TrackInformation"] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool HideWhenMinimized
        {
            get => (bool)this["HideWhenMinimized"];
            set => this["HideWhenMinimized"] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ManageVolume
        {
            get => (bool)this["ManageVolume"];
            set => this["ManageVolume"] = value;
        }

        /// <summary>
        /// App reads this only in Startup and passes it to Connect, so a change affects the next
        /// connect made at startup.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UnsignedCertificate
        {
            get => (bool)this["UnsignedCertificate"];
            set => this["UnsignedCertificate"] = value;
        }
    }
}
