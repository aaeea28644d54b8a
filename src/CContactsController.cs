/*
 * The contacts of the data file, found by phone number.
 */
using System.Linq;

using Telvirex.TWS.GenericClass;

namespace TWS_Context
{
    public class CContactsController
    {
        #region Methods

        /// <summary>
        /// The number comes in the caller's form of the domain's dialing plan and is compared as
        /// it is, separators aside. Contacts of the domain and contacts without a domain match;
        /// with inDomainOnly false, those of every domain do.
        /// </summary>
        public CContact[] GetByPhoneNumber(string phoneNumber, string domainGuid, bool inDomainOnly = true)
        {
            string number = CDialingPlanController.Clean(phoneNumber ?? string.Empty);
            return CContext.Data.Contacts
                .Where(c => c.Number == number
                    && (!inDomainOnly || string.IsNullOrEmpty(c.DomainGuid) || CParametersController.Same(c.DomainGuid, domainGuid)))
                .Select(c => new CContact(c.Guid, c.Number))
                .ToArray();
        }

        #endregion
    }
}
