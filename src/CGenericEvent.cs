/*
 * An event as the switch, the media server and the rooms pass it on: its type, who it is for
 * (a user, or a conference) and the session, and one payload, kept in objectEvent and in the
 * field of its kind (call objects, server, DTMF or media device event).
 */
using System;
using TWS_Constants;

namespace Telvirex.TWS.GenericClass
{
    [Serializable]
    public class CGenericEvent
    {
        #region Members

        public string eventType;
        public string userGuid;
        public string conferenceId;
        public string sessionRoomId;
        public object objectEvent;
        public CGenericCCo[] genericCallEvent;
        public CGenericServerEvent genericServerEvent;
        public CGenericDTMFEvent genericDTMFEvent;
        public CGenericMediaDeviceEvent genericMediaDeviceEvent;

        #endregion

        #region Constructors

        public CGenericEvent(EEventType type, string userGuid, string conferenceId, string sessionRoomId, object payload)
        {
            eventType = type.ToString();
            this.userGuid = userGuid;
            this.conferenceId = conferenceId;
            this.sessionRoomId = sessionRoomId;
            objectEvent = payload;
            genericCallEvent = payload as CGenericCCo[];
            genericServerEvent = payload as CGenericServerEvent;
            genericDTMFEvent = payload as CGenericDTMFEvent;
            genericMediaDeviceEvent = payload as CGenericMediaDeviceEvent;
        }

        /// <summary>
        /// An event of a device (call objects, DTMF, server state).
        /// </summary>
        public CGenericEvent(string userGuid, string conferenceId, string sessionRoomId, object payload)
            : this(EEventType.EVENTTYPE_DEVICE, userGuid, conferenceId, sessionRoomId, payload)
        {
        }

        #endregion
    }
}
