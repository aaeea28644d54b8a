/*
 * An event of a media device as the rooms queue it and hand it to the waits and the applications:
 * a call event with its call object, a voice event (play, record) with its file, a conference
 * event with its conference, or DTMF digits; _success tells a failed outcome.
 */
using System;
using TWS_Constants;

namespace Telvirex.TWS.GenericClass
{
    [Serializable]
    public class CGenericMediaDeviceEvent
    {
        #region Members

        public EGenericMediaDeviceEventType _eventType;
        public bool _success;
        public CGenericCCo _cco;
        public EGenericVoiceEvent _voiceEvent;
        public string _fileName;
        public int _recordDuration = -1;
        public EGenericConferenceEvent _confEvent;
        public string _conferenceId;
        public bool _isConferencePrivate;
        public string _dtmfEvent = string.Empty;

        #endregion

        #region Constructors

        public CGenericMediaDeviceEvent(bool success, EGenericMediaDeviceEventType eventType, CGenericCCo cco)
        {
            _success = success;
            _eventType = eventType;
            _cco = cco;
        }

        public CGenericMediaDeviceEvent(bool success, EGenericMediaDeviceEventType eventType, string dtmf)
        {
            _success = success;
            _eventType = eventType;
            _dtmfEvent = dtmf;
        }

        public CGenericMediaDeviceEvent(EGenericConferenceEvent confEvent, string conferenceId, bool isConferencePrivate = false)
        {
            _success = true;
            _eventType = EGenericMediaDeviceEventType.CONFERENCE;
            _confEvent = confEvent;
            _conferenceId = conferenceId;
            _isConferencePrivate = isConferencePrivate;
        }

        public CGenericMediaDeviceEvent(EGenericVoiceEvent voiceEvent, string fileName = "")
        {
            _success = true;
            _eventType = EGenericMediaDeviceEventType.VOICE;
            _voiceEvent = voiceEvent;
            _fileName = fileName;
        }

        #endregion
    }
}
