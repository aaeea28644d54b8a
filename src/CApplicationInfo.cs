/*
 * The platform's applications: media server, mail (voice mail), rules, recorder, phone and
 * visio-conference.
 */
using System.Linq;

namespace TWS_ApplicationsController
{
    /// <summary>
    /// Holds the platform's six fixed applications as static instances and finds one by its short
    /// name through a private array listing all six.
    /// </summary>
    public static class CApplicationInfo
    {
        #region Members

        public static readonly CApplication TWS_MSR = new CApplication(CTwsApplicationsGuids.Parse(CTwsApplicationsGuids.MSR), "TWS-MSR");
        public static readonly CApplication TWS_MAL = new CApplication("5b1e7f2a-3c4d-4e5f-8a9b-0c1d2e3f4a02", "TWS-MAL");
        public static readonly CApplication TWS_RUL = new CApplication("5b1e7f2a-3c4d-4e5f-8a9b-0c1d2e3f4a03", "TWS-RUL");
        public static readonly CApplication TWS_REC = new CApplication("5b1e7f2a-3c4d-4e5f-8a9b-0c1d2e3f4a04", "TWS-REC");
        public static readonly CApplication TWS_PHP = new CApplication("5b1e7f2a-3c4d-4e5f-8a9b-0c1d2e3f4a05", "TWS-PHP");
        public static readonly CApplication TWS_VIS = new CApplication("5b1e7f2a-3c4d-4e5f-8a9b-0c1d2e3f4a06", "TWS-VIS");

        /// <summary>
        /// Static initializers run in textual order, so this array must stay below the six fields
        /// it lists; placed above them, it would hold nulls.
        /// </summary>
        private static readonly CApplication[] _applications = { TWS_MSR, TWS_MAL, TWS_RUL, TWS_REC, TWS_PHP, TWS_VIS };

        #endregion

        #region Methods

        /// <summary>
        /// null for an unknown short name.
        /// </summary>
        public static CApplication GetApplicationByShortName(string shortName)
        {
            // The match is exact and case-sensitive, so "tws-mal" finds nothing, and with two
            // equal short names the earlier array entry wins.
            return _applications.FirstOrDefault(a => a.ShortName == shortName);
        }

        #endregion
    }
}
