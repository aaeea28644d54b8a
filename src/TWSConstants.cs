/*
 * The service's constants: call, connection, media and device states, event kinds and error codes.
 * Several parts of the media room name one value in several ways; those names are declared as
 * aliases of the first one, so that they compare equal.
 */
using System;

namespace TWS_Constants
{
    #region Call states

    /// <summary>
    /// State of a call object (CCo).
    /// </summary>
    public enum ECCoState
    {
        /// <summary>
        /// Zero is the free state under nine names, so a default-initialised ECCoState reads as
        /// free; ECCoState.CLEARED is 0 here, whereas EConnectionState.CLEARED is 5.
        /// </summary>
        CCO_STATE_NOT_USED = 0,
        CCOSTATE_FREE = CCO_STATE_NOT_USED,
        Free = CCO_STATE_NOT_USED,
        FREE = CCO_STATE_NOT_USED,
        CCoFree = CCO_STATE_NOT_USED,
        ECCoSTATE_NULL = CCO_STATE_NOT_USED,
        Ccos_Idle = CCO_STATE_NOT_USED,
        eUnassigned = CCO_STATE_NOT_USED,
        CLEARED = CCO_STATE_NOT_USED,
        /// <summary>
        /// Value 1 has a single name; states 2 to 5 follow it in the order of a call's life.
        /// </summary>
        CCO_STATE_USED = 1,
        Originating = 2,
        Delivering = 3,
        /// <summary>
        /// Alerting shares 3 with Delivering, so a test for either matches both.
        /// </summary>
        ECCoSTATE_ALERTING = Delivering,
        Active = 4,
        /// <summary>
        /// CCS_DONE equals Active (4), so a call marked done is indistinguishable from an active
        /// one by value.
        /// </summary>
        CCS_DONE = Active,
        CCS_ERROR = 5
    }

    public enum ECCoType
    {
        /// <summary>
        /// None is 0, the default of a field of this type.
        /// </summary>
        None = 0,
        CCOTYPE_INBOUND = 1
    }

    /// <summary>
    /// State of one connection of a call.
    /// </summary>
    public enum EConnectionState
    {
        /// <summary>
        /// Idle is 0 under four names, so a new connection state starts idle, and FREE here means
        /// idle, not disconnected.
        /// </summary>
        Idle = 0,
        CONNECTIONSTATE_IDLE = Idle,
        eIdle = Idle,
        FREE = Idle,
        /// <summary>
        /// Alerting, notified and incoming all read as 1 (ringing).
        /// </summary>
        Ringing = 1,
        CTI_CONNECTION_STATE_ALERTING = Ringing,
        ConnectionState_Notified = Ringing,
        INCOMING = Ringing,
        /// <summary>
        /// Connected, audio-answered and established are all 2; held is the separate value 3.
        /// </summary>
        Established = 2,
        Connected = Established,
        CONN_STATE_CONNECTED = Established,
        CTI_CONNECTION_STATE_ESTABLISHED = Established,
        ConnectionState_AudioAnswer = Established,
        CTI_CONNECTION_STATE_HELD = 3,
        InTransferProgress = 4,
        /// <summary>
        /// Six names map to 5, including CLEARED and CONNECTION_FREE, so a cleared or freed
        /// connection tests as Disconnected.
        /// </summary>
        Disconnected = 5,
        eDisconnected = Disconnected,
        CLEAR = Disconnected,
        CLEARED = Disconnected,
        eCleared = Disconnected,
        CONNECTION_FREE = Disconnected,
        /// <summary>
        /// eFailed shares 6 with Released, so a failed connection cannot be told from a released
        /// one by value.
        /// </summary>
        Released = 6,
        RELEASED = Released,
        eFailed = Released,
        /// <summary>
        /// ON_CLEAR shares 7 with Timeout.
        /// </summary>
        Timeout = 7,
        ON_CLEAR = Timeout,
        UNKNOWN = 8,
        eNull = UNKNOWN,
        /// <summary>
        /// eAny is 9, the same as EARLY, not a wildcard value.
        /// </summary>
        EARLY = 9,
        eAny = EARLY
    }

    public enum EConnectionDirection
    {
        /// <summary>
        /// Direction has no 0 member, so a default-initialised field holds a value outside the
        /// named ones.
        /// </summary>
        Incoming = 1,
        DIRECTION_INCOMING = Incoming,
        CTI_CONNECTION_DIR_IN = Incoming,
        Origination = 2,
        DIRECTION_OUTGOING = Origination
    }

    public enum EStateReason
    {
        CTI_CONNECTION_REASON_NEW_CALL = 1,
        eDisconnected = 2
    }

    #endregion

    #region Media

    public enum EMediaType
    {
        /// <summary>
        /// TMediaType_Video_AudioOnly is 2, distinct from both Audio (0) and Video (1).
        /// </summary>
        Audio = 0,
        MEDIATYPE_AUDIO = Audio,
        Video = 1,
        MEDIATYPE_VIDEO = Video,
        EMEDIATYPE_DATAAUDIO = 2,
        TMediaType_Video_AudioOnly = EMEDIATYPE_DATAAUDIO,
        MEDIATYPE_FAX = 3,
        MEDIATYPE_ALL = 4
    }

    public enum EMediaFileType
    {
        /// <summary>
        /// NoSet is 0, so an unset file type reads as default and undefined.
        /// </summary>
        NoSet = 0,
        EMediaFileType_Default = NoSet,
        MEDIAFILETYPE_UNDEF = NoSet,
        /// <summary>
        /// MEDIAFILETYPE_MSR is 1, the same as WAV.
        /// </summary>
        WAV = 1,
        EMediaFileType_Wav = WAV,
        MEDIAFILETYPE_RIFFWAVE = WAV,
        MEDIAFILETYPE_MSR = WAV,
        MP3 = 2,
        SPX = 3,
        MEDIAFILETYPE_WMV = 4
    }

    public enum EDeviceWorkType
    {
        /// <summary>
        /// Five names for 0 mean no work in progress, so a fresh value of this type is idle.
        /// </summary>
        EDEVICEWORK_IDLE = 0,
        NoWork = EDEVICEWORK_IDLE,
        dwNone = EDEVICEWORK_IDLE,
        NONE = EDEVICEWORK_IDLE,
        E_DIR_UNDEFINED = EDEVICEWORK_IDLE,
        /// <summary>
        /// Three names each share 1 (play) and 2 (record).
        /// </summary>
        PLAY = 1,
        isPlaying = PLAY,
        dwPlay = PLAY,
        RECORD = 2,
        isRecording = RECORD,
        dwRecord = RECORD,
        CONFERENCE_JOIN = 3,
        /// <summary>
        /// dwVideoAdded is 4, after CONFERENCE_JOIN (3), with no alias.
        /// </summary>
        dwVideoAdded = 4
    }

    public enum ERecordingMode
    {
        enRMDat = 0,
        enRMIntrusion = 1
    }

    public enum EPbxType
    {
        E_AVAYA_INAS_MCCS_MEDIA = 1,
        E_AVAYA_INAS_MCCS_MEDIA_12_05 = 2
    }

    public enum EProtocol
    {
        EPROT_GENERIC = 0
    }

    public enum EMediaProtocol
    {
        Sip = 0
    }

    #endregion

    #region Events

    public enum EEventType
    {
        /// <summary>
        /// Only EVENTTYPE_MEDIADEVICE has an alias, MEDIADEVICE, both 2.
        /// </summary>
        EVENTTYPE_DEVICE = 1,
        EVENTTYPE_MEDIADEVICE = 2,
        MEDIADEVICE = EVENTTYPE_MEDIADEVICE
    }

    public enum EGenericMediaDeviceEventType
    {
        /// <summary>
        /// NONE is 0, the default of this type.
        /// </summary>
        NONE = 0,
        /// <summary>
        /// Seven names share 1, so a delivered event and a data event both test as CALL.
        /// </summary>
        CALL = 1,
        PROCEEDING = CALL,
        GMET_Call = CALL,
        genDevEvType_Call = CALL,
        CTI_EVENT_DELIVERED = CALL,
        eData = CALL,
        GENMEDIADEVICEEVENT_MEDIADEVICECCOEVENT = CALL,
        /// <summary>
        /// Freeing and clearing a connection both read as RELEASE (2).
        /// </summary>
        RELEASE = 2,
        FREE = RELEASE,
        eClearEvent = RELEASE,
        CLEAR_EVENT = RELEASE,
        GenericMediaDeviceEventType_ClearConnection = RELEASE,
        VOICE = 3,
        GenericMediaDeviceEventType_Voice = VOICE,
        CONFERENCE = 4,
        GenericMediaDeviceEventType_Conference = CONFERENCE,
        /// <summary>
        /// DATA is 4, the same as CONFERENCE, not the data alias of 1.
        /// </summary>
        DATA = CONFERENCE,
        DTMF = 5,
        /// <summary>
        /// GMET_MediaInband shares 5 with DTMF.
        /// </summary>
        GMET_MediaInband = DTMF
    }

    public enum EGenericVoiceEvent
    {
        None = 0,
        PlaybackStarted = 1,
        gen_EVENT_VOICE_START_PLAY = PlaybackStarted,
        PlaybackCompleted = 2,
        gen_EVENT_VOICE_END_PLAY = PlaybackCompleted,
        /// <summary>
        /// STOP equals PlaybackCompleted (2), so a stopped play and a finished play carry the same
        /// value.
        /// </summary>
        STOP = PlaybackCompleted,
        RecordStarted = 3,
        gen_EVENT_VOICE_START_RECORD = RecordStarted,
        RecordStopped = 4,
        GVE_StopRecord = RecordStopped,
        RecordCompleted = 5,
        gen_EVENT_VOICE_CHANNEL_ERROR = 6,
        GenericVoiceEvent_Player = 7,
        GenericVoiceEvent_PlayerEndofFile = 8,
        GenericVoiceEvent_PlayerEndofStop = 9,
        GenericVoiceEvent_PlayerPaused = 10,
        GenericVoiceEvent_PlayerTerminated = 11
    }

    public enum EGenericConferenceEvent
    {
        /// <summary>
        /// OK is 0 and every later member has its own value, apart from the one alias of 1.
        /// </summary>
        OK = 0,
        CONFERENCE_CREATED = 1,
        GCO_ConferenceCreated = CONFERENCE_CREATED,
        CONFEREE_CREATED = 2,
        CONFERENCE_PARTY_ADDING = 3,
        GCO_ConferenceCreationFailure = 4,
        GCO_ConferenceEnded = 5,
        GCO_ParticipantRemoved = 6,
        GENCONFEVENT_MEDIADEVICECONFCANCELLC = 7,
        GenericConferenceEvent_Added = 8,
        GenericConferenceEvent_All = 9,
        GenericConferenceEvent_Initialized = 10,
        GenericConferenceEvent_Removed = 11,
        GenericConferenceEvent_Stopped = 12,
        GenericConferenceEvent_Terminated = 13,
        DisConnected = 14,
        FREE = 15,
        LOSS = 16,
        Left = 17,
        OK_BUSY = 18,
        OK_NOANSWER = 19,
        OK_UNAVAILABLE = 20
    }

    #endregion

    #region Scripts

    public enum EScriptType
    {
        /// <summary>
        /// NOT_USED is 0, the same as NoScript.
        /// </summary>
        NoScript = 0,
        NOT_USED = NoScript,
        DEFAULT = 1,
        EntryPointScript = 2,
        TWS_Script = 3
    }

    public enum EScriptStartEvent
    {
        /// <summary>
        /// Zero is undefined, so a default value starts no script.
        /// </summary>
        EVT_UNDEFINED = 0,
        OnCIN = 1,
        OnCOUT = 2
    }

    #endregion

    #region Error codes

    /// <summary>
    /// Results of the monitor, the media control and the caches: 0 is success under every name.
    /// </summary>
    public enum EError
    {
        /// <summary>
        /// Four names for 0 all mean success; every failure is negative, from -1 to -17.
        /// </summary>
        NoError = 0,
        NO_ERROR = NoError,
        EV_Success = NoError,
        RET_CODE_NO_ERROR = NoError,
        EV_Error = -1,
        EV_InvalidOperation = -2,
        EV_NoAnswer = -3,
        EV_OutOfService = -4,
        InternalError = -5,
        CONF_ID_IS_NULL = -6,
        CONNECTION_NOT_EXIST = -7,
        SESSION_ID_NOT_EXIST = -8,
        RET_CODE_UNEXPECTED = -9,
        RET_CODE_OBJECT_NOT_FOUND = -10,
        RET_CODE_OPERATION_FORBIDDEN = -11,
        RET_CODE_GENERIC_MONITOR_IS_NULL = -12,
        RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED = -13,
        RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_NOTFOUND = -14,
        RET_CODE_MEDIADEVICE_SCENARIO_CHANGED = -15,
        RET_CODE_MEDIADEVICE_SCENARIO_CHANGED_IN_CONSULTATION = -16,
        RET_CODE_ALCATEL_TR_DEVICE_CALL_NOT_IDLE = -17
    }

    /// <summary>
    /// Results that the media room gives back to the applications.
    /// </summary>
    public enum TWSErrorCode
    {
        /// <summary>
        /// TWSErrorCode failures run from -101 to -112, so they never collide with EError codes (0
        /// to -17).
        /// </summary>
        E_OK = 0,
        E_FAIL = -101,
        E_TIMEOUT = -102,
        E_DEVICENOTCONNECT = -103,
        E_NOCALLPENDING = -104,
        E_NOCURRENTCOMMAND = -105,
        E_COMMANDINPROGRESS = -106,
        E_NOTVALIDTYPE = -107,
        E_FILENOTFOUND = -108,
        E_CONVERTERROR = -109,
        E_RECONNECTERROR = -110,
        A_C_DESTFAILURE = -111,
        A_C_DESTFAILURE2 = -112
    }

    public enum EConferenceRegistrationError
    {
        /// <summary>
        /// NO_ERROR has the same number as EError.NoError, but the two are different enum types and
        /// need a cast to be compared.
        /// </summary>
        NO_ERROR = 0,
        /// <summary>
        /// -201 sits outside both other error ranges, so the negative number alone tells which enum
        /// it came from.
        /// </summary>
        NO_EXISTS_CALL = -201
    }

    /// <summary>
    /// Connection ids of the waits' queues.
    /// </summary>
    public enum EClass
    {
        /// <summary>
        /// Both names are 1 without being declared as aliases, so they still compare equal.
        /// </summary>
        cdAudioCall = 1,
        cdVoice = 1
    }

    #endregion
}
