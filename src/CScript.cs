/*
 * The script record of the data file: which application's script runs for which domain.
 */
namespace Telvirex.Script
{
    public class CScript
    {
        #region Properties
        public string ApplicationGuid { get; set; }

        public string DomainGuid { get; set; }
        #endregion
    }
}
