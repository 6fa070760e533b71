using System.Collections.Specialized;
namespace ElveRix
{
    /// <summary>
    /// Shared settings for the whole program. Every field is static and writable, so any part of
    /// the program can change them.
    /// </summary>
    static class Declarations
    {
        public static System.DateTime Trial_Max_Time;
        public static bool Install_Mode = false;
        public static bool UnInstall_Mode = false;
        public static StringCollection Protected_Programs = new StringCollection();
        public static StringCollection Protected_ForeGround_Programs = new StringCollection();
        public static StringCollection Protected_Users = new StringCollection();
        /// <summary>
        /// 3 * 60 = 180 seconds.
        /// </summary>
        public static int Protected_Seconds = 3 * 60;

        public static int Wait_Minutes = 60;               // How long the system agent waits between checks
        public static int Postpone_Minutes = 240;         // How long to wait after postpone is pressed

        public static int Postpone_Count = 3;              // How MANY times you should be warned to restart before it automatically restarts
        /// <summary>
        /// The text is HTML. Words wrapped in # marks, such as #COUNT#, are placeholders that are
        /// filled in before the text is shown.
        /// </summary>
        public static string HTTP1 = "<center><strong><h2><br />Restart notification #COUNT# of #MAXCOUNT# <br />PC needs to be restarted.</h2><br /></strong>This is to help ensure that <br />• The computer runs as securely as possible, <br />• And to reduce common problems and sluggishness.<strong><br /><br />Please do it now, <br />Or click to postpone.<br /></strong>";
        public static string HTTP2 = "<center><strong><br /><br /><h2>Last restart notification.</h2><br />PC will restart now.</strong><br />This is to help ensure that <br />• The computer runs as securely as possible, <br />• And to reduce common problems and sluggishness.";
        public static string HTTP3 = "<br /><br /><center><strong><h2>PC restart in #COUNTDOWN# seconds</strong></h2>";
        public static string Button_Restart_Txt = "Restart NOW";
        /// <summary>
        /// #DELTATIME# and #POSTPONETIME# are placeholders in the same way as in the HTML texts.
        /// </summary>
        public static string Button_Postpone_Txt = "Postpone #DELTATIME# until #POSTPONETIME#";
        public static string HTTP_Unlicensed = "<br /><strong style=\"color: red;\">This software is UNLICENSED<br />Get a license at https://reboot-helper.example/license</strong>";

        /// <summary>
        /// The valid range runs from 0 up to Postpone_Count, with the restart coming after the last
        /// warning.
        /// </summary>
        public static int Warning_Number = 0;              // 0 - no warning, like at boot time. Will default to this when program first runs, or after a restart.
                                                    // 1/2/3 - Show warnings .. # - Restart.

        public static int CountDown_Seconds = 60;          // How long the count down timer is
        public static bool Persist = true;               // True - saves registry, and reloads on the next boot

        public static int UpTime_Minutes = 0;          // current uptime
        /// <summary>
        /// 8640 minutes = 144 hours = 6 days.
        /// </summary>
        public static int Uptime_Max_Minutes = 8640;    // maximum uptime

        public static bool AutoUpdate = true;

        /// <summary>
        /// Ticks count in 100-nanosecond units, so a value must be built with DateTime.Ticks and
        /// compared in UTC.
        /// </summary>
        public static long LicenseUntil;              // License expiration date in UTC Ticks
        public static string License_Key = "<LICENSE-KEY>";             // License key expression
        public static string License_KeyCode = ""; // License key actual
        public static string LicenseTo = "My Company";         // Licensed to name
        public static int LicenseCount = 1000;            // Licensed number of seats

        public static string License = "";           // License text
        public static bool Trial_DaysOverDue = false;

        /// <summary>
        /// 1048576L is 1 MiB, the size limit given to the log.
        /// </summary>
        public static Log LogFile = new Log("Log1.Txt", "Log2.Txt", 1048576L);
    }
}
