/*
 * Digits the switch received out of band on a device's call.
 */
using System;

namespace Telvirex.TWS.GenericClass
{
    [Serializable]
    public class CGenericDTMFEvent
    {
        #region Members

        public string dtmfEvent;

        #endregion

        #region Constructors

        public CGenericDTMFEvent(string dtmf)
        {
            dtmfEvent = dtmf;
        }

        #endregion
    }
}
