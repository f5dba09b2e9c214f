//------------------------------------------------------------------------------
// The program's settings, in the form of Visual Studio's settings designer. Their values are in
// the applicationSettings section of App.config (PriteTo.exe.config beside the exe).
//------------------------------------------------------------------------------

namespace SelteRio.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// One instance for the whole program, wrapped by ApplicationSettingsBase.Synchronized so
        /// that reads from several threads go through a lock.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            // WinSCPWrapper.Connect reads all four secure shell settings through this instance
            // each time it opens a session.
            get { return defaultInstance; }
        }

        /// <summary>Address of the DoIP unit's secure shell server.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SshHostName
        {
            // Application-scoped, so there is no setter; the base class indexer returns the config
            // value, or else the attribute's default.
            get { return ((string)(this["SshHostName"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("22")]
        public int SshPortNumber
        {
            // The settings base converts the stored text to int; when App.config gives no value,
            // 22, the standard SSH port, is used.
            get { return ((int)(this["SshPortNumber"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SshUserName
        {
            get { return ((string)(this["SshUserName"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SshPassword
        {
            // Connect hands this to the WinSCP session options as plain text.
            get { return ((string)(this["SshPassword"])); }
        }
    }
}
