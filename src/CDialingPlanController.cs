/*
 * The domains' dialing plans: numbers go to the PBX with the outside prefix in front of external
 * ones and come back without it.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace TWS_Context
{
    public class CDialingPlanController
    {
        #region Methods

        public CDialingPlan GetByDomain(string domainGuid)
        {
            return CContext.Data.DialingPlans.FirstOrDefault(d => CParametersController.Same(d.DomainGuid, domainGuid));
        }

        /// <summary>
        /// With InternalLength 4 and prefix "0": "2001" stays "2001", "06 12 34 56 78" becomes
        /// "00612345678". No plan or no digit: unchanged.
        /// </summary>
        public string NormalizeNumberFromCallerToPbx(string domainGuid, string number)
        {
            CDialingPlan plan = GetByDomain(domainGuid);
            if (plan == null || number == null || !Regex.IsMatch(number, @"\d"))
            {
                return number;
            }
            string n = Clean(number);
            return n.Length > plan.InternalLength ? plan.OutsidePrefix + n : n;
        }

        /// <summary>
        /// The reverse: "00612345678" becomes "0612345678", "2001" stays "2001".
        /// </summary>
        public string NormalizeNumberFromPbxToCaller(string domainGuid, string number)
        {
            CDialingPlan plan = GetByDomain(domainGuid);
            if (plan == null || number == null || !Regex.IsMatch(number, @"\d"))
            {
                return number;
            }
            string n = Clean(number);
            string prefix = plan.OutsidePrefix ?? string.Empty;
            return n.StartsWith(prefix) && n.Length - prefix.Length > plan.InternalLength ? n.Substring(prefix.Length) : n;
        }

        /// <summary>
        /// Drops the separators people write in numbers (spaces, dots, dashes, slashes, brackets).
        /// </summary>
        internal static string Clean(string number)
        {
            return Regex.Replace(number, @"[\s./()-]", string.Empty);
        }

        #endregion
    }
}
