/*
 * A call object (CCo) as the switch reports it: its ids, state and connections, with the helpers
 * the rooms use to find the active or held leg, its numbers, and to put an event's numbers into
 * the caller's form.
 */
using System;
using System.Collections.Generic;
using TWS_Constants;
using TWS_Context;

namespace Telvirex.TWS.GenericClass
{
    [Serializable]
    public class CGenericCCo
    {
        #region Members

        public string m_Id;
        public string m_ccoId;
        public ECCoState m_ccoState;
        public ECCoType m_ccoType;
        public string m_conferenceBridgeId;
        public string m_lastActiveConnexionId;
        public CGenericConnection[] m_Connections;

        #endregion

        #region Methods

        public static ECCoState GetState(CGenericCCo cco)
        {
            return cco == null ? ECCoState.CCO_STATE_NOT_USED : cco.m_ccoState;
        }

        public static int CountConnections(CGenericCCo cco)
        {
            int count = 0;
            if (cco != null && cco.m_Connections != null)
            {
                foreach (CGenericConnection conn in cco.m_Connections)
                {
                    if (conn != null)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        public int CountConnections()
        {
            return CountConnections(this);
        }

        /// <summary>
        /// The leg the device works on: an established one first, else a ringing one, else any leg
        /// not on hold, else a held one. Among legs of one rank, the last active connection id
        /// wins, else the first. Null when there is no connection.
        /// </summary>
        public static CGenericConnection GetActiveConnection(CGenericCCo cco)
        {
            CGenericConnection active = null;
            int activeRank = -1;
            if (cco != null && cco.m_Connections != null)
            {
                foreach (CGenericConnection conn in cco.m_Connections)
                {
                    if (conn == null)
                    {
                        continue;
                    }
                    int rank = conn.m_currentState == EConnectionState.Established ? 3
                        : conn.m_currentState == EConnectionState.Ringing ? 2
                        : conn.m_currentState == EConnectionState.CTI_CONNECTION_STATE_HELD ? 0 : 1;
                    if (rank > activeRank || (rank == activeRank && !string.IsNullOrEmpty(cco.m_lastActiveConnexionId)
                        && conn.m_connectionId == cco.m_lastActiveConnexionId))
                    {
                        active = conn;
                        activeRank = rank;
                    }
                }
            }
            return active;
        }

        public static string GetActiveConnectionId(CGenericCCo cco)
        {
            CGenericConnection conn = GetActiveConnection(cco);
            return conn == null ? string.Empty : conn.m_connectionId;
        }

        public string GetActiveConnectionId()
        {
            return GetActiveConnectionId(this);
        }

        public static EConnectionState GetActiveConnectionState(CGenericCCo cco)
        {
            CGenericConnection conn = GetActiveConnection(cco);
            return conn == null ? EConnectionState.CONNECTIONSTATE_IDLE : conn.m_currentState;
        }

        /// <summary>
        /// The leg on hold; with several legs and none on hold, the first leg other than the active
        /// one (a held leg that the far end has left is no longer in the held state).
        /// </summary>
        public static CGenericConnection GetHeldConnection(CGenericCCo cco)
        {
            if (cco == null || cco.m_Connections == null)
            {
                return null;
            }
            foreach (CGenericConnection conn in cco.m_Connections)
            {
                if (conn != null && conn.m_currentState == EConnectionState.CTI_CONNECTION_STATE_HELD)
                {
                    return conn;
                }
            }
            CGenericConnection active = GetActiveConnection(cco);
            foreach (CGenericConnection conn in cco.m_Connections)
            {
                if (conn != null && conn != active)
                {
                    return conn;
                }
            }
            return null;
        }

        public CGenericConnection GetHeldConnection()
        {
            return GetHeldConnection(this);
        }

        /// <summary>
        /// The far end's number on the active leg, empty when unknown.
        /// </summary>
        public static string GetContactNumberFromActiveConnection(CGenericCCo cco)
        {
            CGenericConnection conn = GetActiveConnection(cco);
            CGenericUser user = (conn != null && conn.m_Users != null && conn.m_Users.Length > 0) ? conn.m_Users[0] : null;
            return (user == null || user.m_publicUserNumber == null) ? string.Empty : user.m_publicUserNumber;
        }

        /// <summary>
        /// The second number of the active leg: the user that last redirected it, else the one
        /// that forwarded it; empty when neither is known.
        /// </summary>
        public static string GetContact2NumberFromActiveConnection(CGenericCCo cco)
        {
            CGenericConnection conn = GetActiveConnection(cco);
            CGenericUser user = conn == null ? null : (conn.genericLastRedirectedUser ?? conn.genericForwardedUser);
            return (user == null || user.m_publicUserNumber == null) ? string.Empty : user.m_publicUserNumber;
        }

        /// <summary>
        /// A copy of a call event whose users' numbers are turned from the switch's form into the
        /// caller's form by the domain's dialing plan. The event given is left as it is (the
        /// switch and the rooms may still hold its objects), and a user the copy holds twice is
        /// turned once.
        /// </summary>
        public static CGenericEvent NormalizeCallEvent(string domainGuid, CGenericEvent evt)
        {
            CGenericEvent nevt = CTools.CopyObject<CGenericEvent, CGenericEvent>(evt);
            HashSet<CGenericUser> done = new HashSet<CGenericUser>();
            foreach (CGenericCCo cco in nevt.genericCallEvent)
            {
                if (cco == null || cco.m_Connections == null)
                {
                    continue;
                }
                foreach (CGenericConnection conn in cco.m_Connections)
                {
                    if (conn == null)
                    {
                        continue;
                    }
                    List<CGenericUser> users = new List<CGenericUser>();
                    if (conn.m_Users != null)
                    {
                        users.AddRange(conn.m_Users);
                    }
                    users.Add(conn.genericForwardedUser);
                    users.Add(conn.genericLastRedirectedUser);
                    foreach (CGenericUser user in users)
                    {
                        if (user != null && user.m_publicUserNumber != null && done.Add(user))
                        {
                            user.m_publicUserNumber = CContext.Controllers.DialingPlan.NormalizeNumberFromPbxToCaller(
                                domainGuid, user.m_publicUserNumber);
                        }
                    }
                }
            }
            return nevt;
        }

        #endregion
    }
}
