/*
 * A conference event as the conference waits return it: the media device event with the room's
 * session, its conference and whether it is in it when the event was taken.
 */
using System;

namespace Telvirex.TWS.GenericClass
{
    [Serializable]
    public class CGenericMediaConferenceEvent
    {
        #region Members

        public CGenericMediaDeviceEvent _mediaDeviceEvent;
        public string _sessionRoomId;
        public string _conferenceId;
        public bool _isInConference;

        #endregion

        #region Constructors

        public CGenericMediaConferenceEvent(CGenericMediaDeviceEvent mediaDeviceEvent, string sessionRoomId, string conferenceId, bool isInConference)
        {
            _mediaDeviceEvent = mediaDeviceEvent;
            _sessionRoomId = sessionRoomId;
            _conferenceId = conferenceId;
            _isInConference = isInConference;
        }

        #endregion
    }
}
