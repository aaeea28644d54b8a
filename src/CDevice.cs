/*
 * A media device a room works for: its number on the switch, its Guid and its domain.
 */
using System;

namespace Telvirex.TWS.GenericClass
{
    [Serializable]
    public class CDevice
    {
        #region Properties

        public string Number { get; set; }

        public string Guid { get; set; }

        public string DomainGuid { get; set; }

        #endregion
    }
}
