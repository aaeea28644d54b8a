/*
 * An application of the platform: its guid and short name ("TWS-MAL", ...).
 */
namespace TWS_ApplicationsController
{
    public class CApplication
    {
        #region Properties

        public string Guid { get; private set; }

        public string ShortName { get; private set; }

        #endregion

        public CApplication(string guid, string shortName)
        {
            Guid = guid;
            ShortName = shortName;
        }
    }
}
