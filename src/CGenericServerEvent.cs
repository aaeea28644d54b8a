/*
 * A word from a server about itself: "Disconnected" when it is lost, any other message when it
 * is ready again, and why.
 */
using System;

namespace Telvirex.TWS.GenericClass
{
    [Serializable]
    public class CGenericServerEvent
    {
        #region Members

        public string message;
        public string reason;

        #endregion

        #region Constructors

        public CGenericServerEvent(string message, string reason)
        {
            this.message = message;
            this.reason = reason;
        }

        #endregion
    }
}
