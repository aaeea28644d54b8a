/*
 * STAND-IN for the channel that carries the rooms' events to the applications, which is not part
 * of this product: each event it is given is written to the console, one line, with who it is for.
 */
using System;
using System.Linq;

namespace Telvirex.TWS.GenericClass
{
    public class CGenericEventProvider
    {
        #region Members

        private readonly string _name;

        #endregion

        #region Constructors

        public CGenericEventProvider(string name)
        {
            _name = name;
        }

        #endregion

        #region Methods

        public void sendGenericEvent(CGenericEvent evt, bool isBroadcast)
        {
            Console.WriteLine("[{0}] {1} to {2} (session {3}): {4}", _name, evt.eventType,
                isBroadcast ? "all" : !string.IsNullOrEmpty(evt.userGuid) ? "user " + evt.userGuid : "conference " + evt.conferenceId,
                evt.sessionRoomId, Describe(evt));
        }

        private static string Describe(CGenericEvent evt)
        {
            if (evt.genericServerEvent != null)
            {
                return "server " + evt.genericServerEvent.message + " " + evt.genericServerEvent.reason;
            }
            if (evt.genericCallEvent != null)
            {
                return string.Join("; ", evt.genericCallEvent.Select(Describe));
            }
            if (evt.genericDTMFEvent != null)
            {
                return "dtmf " + evt.genericDTMFEvent.dtmfEvent;
            }
            CGenericMediaDeviceEvent m = evt.genericMediaDeviceEvent;
            if (m == null)
            {
                return string.Empty + evt.objectEvent;
            }
            string text = m._eventType + (m._success ? "" : " failed");
            switch (m._eventType)
            {
                case TWS_Constants.EGenericMediaDeviceEventType.VOICE:
                    return text + " " + m._voiceEvent + " " + m._fileName + (m._recordDuration >= 0 ? " " + m._recordDuration + " ms" : "");
                case TWS_Constants.EGenericMediaDeviceEventType.CONFERENCE:
                    return text + " " + m._confEvent + " " + m._conferenceId;
                case TWS_Constants.EGenericMediaDeviceEventType.DTMF:
                    return text + " " + m._dtmfEvent;
                default:
                    return text + " " + Describe(m._cco);
            }
        }

        private static string Describe(CGenericCCo cco)
        {
            if (cco == null)
            {
                return "no call";
            }
            return "call " + cco.m_ccoId + " " + cco.m_ccoState + (cco.m_Connections == null ? "" : string.Concat(cco.m_Connections
                .Where(c => c != null)
                .Select(c => " [" + c.m_connectionId + " " + c.m_currentState + " " + c.m_connectionDirection + " "
                    + (c.m_Users != null && c.m_Users.Length > 0 && c.m_Users[0] != null ? c.m_Users[0].m_publicUserNumber : "") + "]")));
        }

        #endregion
    }
}
