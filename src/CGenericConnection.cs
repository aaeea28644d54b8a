/*
 * One leg of a call object: its ids, state, direction and media, the device it is on and the far
 * end (m_Users, a CContact first), with the users that forwarded or redirected it.
 */
using System;
using TWS_Constants;

namespace Telvirex.TWS.GenericClass
{
    [Serializable]
    public class CGenericConnection
    {
        #region Members

        public string m_domainGuid;
        public string m_userGuid;
        public string m_connectionId;
        public string m_callLogId;
        public string m_deviceNumber;
        public EConnectionState m_currentState;
        public EStateReason m_currentReason;
        public EConnectionDirection m_connectionDirection;
        public EMediaType m_mediaType;
        public CGenericUser[] m_Users;
        public CGenericUser genericForwardedUser;
        public CGenericUser genericLastRedirectedUser;

        #endregion

        #region Constructors

        public CGenericConnection(string domainGuid, string userGuid, string connectionId)
        {
            m_domainGuid = domainGuid;
            m_userGuid = userGuid;
            m_connectionId = connectionId;
        }

        #endregion
    }
}
