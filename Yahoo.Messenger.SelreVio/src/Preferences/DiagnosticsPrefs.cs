/*
 * Holds logging settings. Some are log levels and files that ConnectionPrefs writes into the
 * session configuration; the rest are a level and file for this process's own Trace output. After
 * loading, and whenever ActivateLoggingSettings runs, the trace listeners and switch level are set
 * from these values and the configuration is pushed again through ConnectionPrefs.Instance.
 * TurnOnAllLoggingSettings and TurnOffAllLoggingSettings only change stored values.
 * ConnectionPrefs sees each assignment through its PropertyChanged subscription, but the Trace
 * listener changes only when ActivateLoggingSettings next runs.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;

namespace Yahoo.Messenger.SelreVio.Preferences
{
    [SettingsGroupName("Diagnostics")]
    public class DiagnosticsPrefs : PreferenceGroupBase
    {
        #region DiagnosticsPrefs implementation
        /// <summary>
        /// Shared instance; the protected constructor keeps other code on it.
        /// </summary>
        public static DiagnosticsPrefs Instance = new DiagnosticsPrefs();

        protected DiagnosticsPrefs()
        {
        }

        /// <summary>
        /// Applies the loaded values at once, so logging matches the stored settings from the
        /// start.
        /// </summary>
        protected override void OnSettingsLoaded(object sender, SettingsLoadedEventArgs e)
        {
            base.OnSettingsLoaded(sender, e);
            ActivateLoggingSettings();
        }

        public override bool ShowInPreferencesWindow
        {
            get
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Written to the XML by name in lower case, e.g. All becomes "all".
        /// </summary>
        public enum LogLevelValue 
        {
            All = 0,
            Debug = 1,
            Info = 2,
            Warning = 3,
            Error = 4
        }

        /// <summary>
        /// No parent path: log-file, ycp-log-level, ycp-log-file, log-level and ymsg-log-level all
        /// sit directly under &lt;config&gt;.
        /// </summary>
        [UserScopedSetting, YMAOConfigXmlElement("log-file"), DefaultSettingValue("")]
        public string YMAOLogFile 
        { 
            get 
            { 
                return (string)this["YMAOLogFile"];
            } 
            set 
            { 
                this["YMAOLogFile"] = value; 
            }
        }

        [UserScopedSetting, YMAOConfigXmlElement("ycp-log-level"), DefaultSettingValue("Error")]
        public LogLevelValue YCPLogLevel 
        { 
            get 
            { 
                return (LogLevelValue)this["YCPLogLevel"];
            } 
            set 
            { 
                this["YCPLogLevel"] = value; 
            }
        }

        [UserScopedSetting, YMAOConfigXmlElement("ycp-log-file"), DefaultSettingValue("")]
        public string YCPLogFile 
        { 
            get 
            { 
                return (string)this["YCPLogFile"];
            } 
            set 
            { 
                this["YCPLogFile"] = value; 
            }
        }

        [UserScopedSetting, YMAOConfigXmlElement("log-level"), DefaultSettingValue("Error")]
        public LogLevelValue YMAOLogLevel 
        { 
            get 
            { 
                return (LogLevelValue)this["YMAOLogLevel"];
            } 
            set 
            { 
                this["YMAOLogLevel"] = value; 
            }
        }

        [UserScopedSetting, YMAOConfigXmlElement("ymsg-log-level"), DefaultSettingValue("Error")]
        public LogLevelValue YMSGLogLevel
        { 
            get 
            { 
                return (LogLevelValue)this["YMSGLogLevel"];
            } 
            set 
            { 
                this["YMSGLogLevel"] = value; 
            }
        }

        /// <summary>
        /// DiabloLogFile and DiabloLogLevel carry no XML attribute. They drive only this process's
        /// Trace output in ActivateLoggingSettings.
        /// </summary>
        [UserScopedSetting,DefaultSettingValue("")]
        public string DiabloLogFile
        {
            get
            {
                return (string)this["DiabloLogFile"];
            }
            set
            {
                this["DiabloLogFile"] = value;
            }
        }

        /// <summary>
        /// Must name a TraceLevel (Off, Error, Warning, Info, Verbose), and Enum.Parse matches it
        /// case-sensitively.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Off")]
        public string DiabloLogLevel
        {
            get
            {
                return (string)this["DiabloLogLevel"];
            }
            set
            {
                this["DiabloLogLevel"] = value;
            }
        }


        /// <summary>
        /// Turn on logging for YMAO and all DLLs under its umbrella and set the log file location.
        /// </summary>
        /// <returns>The directory of the log file</returns>
        public string TurnOnAllLoggingSettings()
        {
            // All log files go in the application's base directory, which is also returned.
            string DiabloLogDirectory = AppDomain.CurrentDomain.BaseDirectory;

            DiabloLogFile = Path.Combine(DiabloLogDirectory, "diablo.log");
            DiabloLogLevel = "Verbose";

            YMAOLogLevel = DiagnosticsPrefs.LogLevelValue.All;
            YMSGLogLevel = DiagnosticsPrefs.LogLevelValue.All;
            // YCP logging stays at Error even when everything else is turned on.
            YCPLogLevel = DiagnosticsPrefs.LogLevelValue.Error;

            YMAOLogFile = Path.Combine(DiabloLogDirectory, "diablo-ymao.log");
            YCPLogFile = Path.Combine(DiabloLogDirectory, "diablo-ycp.log");

            return DiabloLogDirectory;
        }

        /// <summary>
        /// Turn off logging in the YMAO and all DLLs under its umbrella.
        /// </summary>
        public void TurnOffAllLoggingSettings()
        {
            DiabloLogFile = "";
            DiabloLogLevel = "Off";

            YMAOLogFile = "";
            YMAOLogLevel = DiagnosticsPrefs.LogLevelValue.Error;
            YMSGLogLevel = DiagnosticsPrefs.LogLevelValue.Error;
            YCPLogLevel = DiagnosticsPrefs.LogLevelValue.Error;
        }

        /// <summary>
        /// An empty DiabloLogFile removes every Trace listener, including any added elsewhere, and
        /// switches tracing off. Otherwise a time-stamping file listener is added and the switch
        /// level is parsed from DiabloLogLevel. An unknown level name shows a message box and
        /// leaves the level as it was. Either way the configuration is pushed, so the session picks
        /// up the other log settings.
        /// </summary>
        public void ActivateLoggingSettings()
        {
            if (DiabloLogFile == "")
            {
                Trace.Listeners.Clear();
                Shared.OSUtils.TraceSwitch.Level = TraceLevel.Off;
            }
            else
            {
                Trace.Listeners.Add(new Yahoo.Shared.TimeStamperTextWriterTraceListener(DiabloLogFile, "TimeStamperTextWriterTraceListener"));
                try
                {
                    Shared.OSUtils.TraceSwitch.Level = (TraceLevel)Enum.Parse(typeof(System.Diagnostics.TraceLevel), DiabloLogLevel);
                }
                catch (Exception)
                {
                    System.Windows.MessageBox.Show("Invalid log level placed in user.config file.");
                }
            }

            ConnectionPrefs.Instance.UpdateConfig();
        }

    }
}
