/*
 * Holds one media device room: the current call of a single device, its play, record and video
 * work, the script parameters taken from the call, and the wait handles that the room's operations
 * block on. It also keeps static per-domain settings caches that all rooms share. Setting
 * CurrentCco is the main way call data comes in: it copies the state, the direction and the
 * contact numbers from the call's first connection into fields that the script parameters and the
 * state properties read. For booking, BookingDeviceTimeoutStart builds an inactivity timer,
 * SetLastDeviceAction starts or parks it, and CancelBookingDevice unbooks the room and parks the
 * timer.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.Remoting.Lifetime;

using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Context;
using TWS_Logger;
using TWS_ApplicationsController;
using System.Linq;

namespace Telvirex.TWS.MediaService
{
    public partial class CMediaRoom : MarshalByRefObject, IGenericMediaDeviceInterface
    {
        private int _roomId;
        private CDevice _deviceObj;
        public string _deviceNumber;
        public string _app;
        public string _tmpApp;
        public string _deviceGuid;
        public string _domainGuid;
        public string _domainName;
        public string _userGuid;
        public string _contactGuid;
        public string _contactNber;
        public string _contact2Guid;
        public string _contact2Nber;
        public string _divertedUser;
        /// <summary>
        /// Backing field for IsDeviceBooked. Write it through the property, because only the
        /// property setter empties _queueAnyEvt when the room is unbooked.
        /// </summary>
        private bool _bookedDevice;
        public string _rtpIp;
        public int _rtpPort;
        public string _codec;
        public EPbxType _pbxType;
        /// <summary>
        /// ShutDown reads this field: only EPROT_GENERIC makes it shut down _genericMonitor.
        /// </summary>
        public EProtocol _protocolType;
        public EMediaProtocol _mediaProtocolType;
        public IGenericMonitor _genericMonitor;
        public IGenericMediaControlInterface _mediaControl;
        protected CGenericEventProvider _genericEvtProvider;
        protected CGenericEventProvider _genericConfEvtProvider;
        protected string _sessionId;
        /// <summary>
        /// Key that finds this room's entry in CSessionDeviceIDCache. The CurrentCco setter uses it
        /// for call ids, MonitorEventUserGuid for the monitoring user, and the Accept* properties
        /// for the accepted numbers.
        /// </summary>
        protected string _currentSessionRoomId;
        protected Dictionary<string, string> _mediaDeviceIdCallIdDic;
        protected EScriptType _defaultScriptType;
        protected EScriptStartEvent _defaultScriptEvent;
        protected EScriptType _manualScriptType;
        protected EScriptStartEvent _manualScriptEvent;
        protected string _manualScriptFile;
        protected string _manualScriptParam;
        protected bool _canStartScript;
        protected string _manualScript;
        protected string _vmNumberDevice;
        protected string _scriptParmDevice;
        protected string _scriptParmState;
        protected string _scriptParmCnDir;
        protected string _scriptParmUser1;
        protected string _scriptParmUser1Guid;
        protected string _scriptParmUser2;
        protected string _scriptParmUser2Guid;
        protected string _scriptParmUserGuid;
        protected string _scriptParmDomainGuid;
        private OnMediaEventDelegate _onMediaEventDelegate;
        protected string _currentActiveCallID;
        protected CGenericCCo _currentCco;
        protected CGenericCCo _currentVideoCco;
        protected CGenericRTPEvent _currentRTPEvt;
        protected CGenericMediaDeviceEvent _currentMediaEvt;
        protected CGenericMediaDeviceEvent _currentConferenceEvt;
        protected CGenericMediaDeviceEvent _currentDTMFEvt;
        protected EDeviceWorkType _currentPlayWork;
        protected EDeviceWorkType _currentRecWork;
        protected EDeviceWorkType _currentVideoWork;
        protected EConnectionDirection _currentDir;
        protected string _currentFilePlayed;
        protected string _currentFileRecorded;
        protected bool _isInConference;
        private int _lastRecordDuration;
        public bool _confereeInPrivateConference;
        private bool _addConfereeToConfAutomatically;
        /// <summary>
        /// The constructor creates each ManualResetEvent below in the signaled state, so a wait on
        /// any of them returns at once until something resets it.
        /// </summary>
        protected ManualResetEvent _evtInternalCallEvent;
        protected ManualResetEvent _evtVoiceEvent;
        protected ManualResetEvent _evtConfEvent;
        protected ManualResetEvent _evtDTMFEvent;
        protected ManualResetEvent _evtANYEvent;
        protected ManualResetEvent _evtWaitConsultationCallEvent;
        protected ManualResetEvent _evtCurrentCcoEvent;
        /// <summary>
        /// Also created signaled. Being auto-reset, the first wait passes and returns it to
        /// non-signaled, and each Set afterwards releases only one waiter.
        /// </summary>
        protected AutoResetEvent _autoResetEvtSignalMediaStarted;
        protected ManualResetEvent _evtRecordConverted;
        protected ManualResetEvent _evtPlayStopped;
        private string _bfDTMF;
        private bool _stopPlayByRecvDTMF;
        private bool _connectionClearedCauseOfMediaDeviceDialog;
        public bool _isExternalCallControlEvent;
        public bool _isLocalEventsPrefered;
        public bool _isServerDisconnected;
        private bool _waitingVoiceEvt;
        private bool _waitingConferenceEvt;
        private bool _waitingDTMFEvt;
        private DateTime _dateStartRecord;
        /// <summary>
        /// Queue of pending media device events, named with this device's guid. Unbooking through
        /// IsDeviceBooked clears it.
        /// </summary>
        private EventQueue<CGenericMediaDeviceEvent> _queueAnyEvt;
        private EMediaFileType _currentMediaFileType;
        /// <summary>
        /// Static members are shared by every room in the process. The constructor of the first
        /// room creates conferenceAutoResetEvtList and the two DoubleDeliveredEvtsList instances,
        /// and later rooms reuse them.
        /// </summary>
        private static Dictionary<string, List<string>> mediaDevicesList;
        public static Dictionary<string, AutoResetEvent> conferenceAutoResetEvtList;
        private static DoubleDeliveredEvtsList _verificationForPHPList;
        private static DoubleDeliveredEvtsList _verificationForScriptList;
        /// <summary>
        /// Per-domain caches keyed by domain guid. Each is created and filled on first use by its
        /// GetSettingsValue method and never refreshed, so a changed parameter is only seen after
        /// the process restarts.
        /// </summary>
        private static Dictionary<string, bool> USE1AUDIOCHANNELPOOLDic;
        private static Dictionary<string, bool> USESTANDARDAUDIOCHANNELDic;
        private static Dictionary<string, string> MSRHEADCHANNELDic;
        private static Dictionary<string, string> MALHEADCHANNELDic;
        private static Dictionary<string, string> RULHEADCHANNELDic;
        private static Dictionary<string, string> SHAREDDIRECTORYDic;
        private static Dictionary<string, string> CONFERENCESERVERDIRECTORYDic;
        private int countRegisterThreads;
        private bool m_isTheCCoFreeAndConferenceLeaved;

        /// <summary>
        /// Uses -1 as the "not read yet" marker. The first call reads WaitOnStartPlayError for
        /// TWS-MSR with a default of 500, and later calls return the cached value. If the stored
        /// parameter is itself -1, it is read again on every call.
        /// </summary>
        public static int WaitOnStartPlayErr
        {
            get
            {
                if (_waitonstartplayerr == -1)
                {
                    _waitonstartplayerr = CContext.Controllers.Parameters.GetValue<int>("WaitOnStartPlayError", 500, null, "TWS-MSR");
                }
                return _waitonstartplayerr;
            }
        }
        /// <summary>
        /// Same lazy read as WaitOnStartPlayErr, for WaitAfterStartPlayError with a default of
        /// 2000.
        /// </summary>
        public static int WaitAfterStartPlayErr
        {
            get
            {
                if (_waitafterstartplayerr == -1)
                {
                    _waitafterstartplayerr = CContext.Controllers.Parameters.GetValue<int>("WaitAfterStartPlayError", 2000, null, "TWS-MSR");
                }
                return _waitafterstartplayerr;
            }
        }

        #region Public methods

        #region AudioChannelHeadPool

        /// <summary>
        /// Fetches the parameter for a domain once and returns it from the static cache after that.
        /// With no setting the result is the empty string. The cache is created on first call, and
        /// a key is added only when absent, so Add never sees a duplicate.
        /// </summary>
        public static string GetSettingsValueMSRHEADCHANNEL(string domainGuid)
        {
            if (MSRHEADCHANNELDic == null)
            {
                MSRHEADCHANNELDic = new Dictionary<string, string>();
            }
            if (!MSRHEADCHANNELDic.ContainsKey(domainGuid))
            {
                // The parameter read here is AudioChannelHeadPool, in the MSR application's scope
                // for this domain.
                string value = CContext.Controllers.Parameters.GetValue<string>(
                    "AudioChannelHeadPool",
                    "",
                    domainGuid,
                    CTwsApplicationsGuids.Parse(CTwsApplicationsGuids.MSR));
                MSRHEADCHANNELDic.Add(domainGuid, value);
            }
            // Logs the returned value on every call, whether it came from the cache or was just
            // read.
            CLogger.Info("return " + MSRHEADCHANNELDic[domainGuid]);
            return MSRHEADCHANNELDic[domainGuid];
        }

        /// <summary>
        /// Same caching pattern as GetSettingsValueMSRHEADCHANNEL, reading TWSMALHEADCHANNEL with
        /// an empty-string default.
        /// </summary>
        public static string GetSettingsValueMALHEADCHANNEL(string domainGuid)
        {
            if (MALHEADCHANNELDic == null)
            {
                MALHEADCHANNELDic = new Dictionary<string, string>();
            }
            if (!MALHEADCHANNELDic.ContainsKey(domainGuid))
            {
                string value = CContext.Controllers.Parameters.GetValue<string>(
                    "TWSMALHEADCHANNEL",
                    "",
                    domainGuid,
                    CTwsApplicationsGuids.Parse(CTwsApplicationsGuids.MSR));
                MALHEADCHANNELDic.Add(domainGuid, value);
            }
            CLogger.Info("return " + MALHEADCHANNELDic[domainGuid]);
            return MALHEADCHANNELDic[domainGuid];
        }

        /// <summary>
        /// Same caching pattern, reading TWSRULHEADCHANNEL with an empty-string default.
        /// </summary>
        public static string GetSettingsValueRULHEADCHANNEL(string domainGuid)
        {
            if (RULHEADCHANNELDic == null)
            {
                RULHEADCHANNELDic = new Dictionary<string, string>();
            }
            if (!RULHEADCHANNELDic.ContainsKey(domainGuid))
            {
                string value = CContext.Controllers.Parameters.GetValue<string>(
                    "TWSRULHEADCHANNEL",
                    "",
                    domainGuid,
                    CTwsApplicationsGuids.Parse(CTwsApplicationsGuids.MSR));
                RULHEADCHANNELDic.Add(domainGuid, value);
            }
            CLogger.Info("return " + RULHEADCHANNELDic[domainGuid]);
            return RULHEADCHANNELDic[domainGuid];
        }

        #endregion

        /// <summary>
        /// Cached per domain like the others. A domain with no USESTANDARDAUDIOCHANNEL setting gets
        /// false.
        /// </summary>
        public static bool GetSettingsValueUSESTDAUDIOCHANNEL(string domainGuid)
        {
            if (USESTANDARDAUDIOCHANNELDic == null)
            {
                USESTANDARDAUDIOCHANNELDic = new Dictionary<string, bool>();
            }
            if (!USESTANDARDAUDIOCHANNELDic.ContainsKey(domainGuid))
            {
                bool value = CContext.Controllers.Parameters.GetValue<bool>(
                    "USESTANDARDAUDIOCHANNEL",
                    false,
                    domainGuid,
                    CTwsApplicationsGuids.Parse(CTwsApplicationsGuids.MSR));
                USESTANDARDAUDIOCHANNELDic.Add(domainGuid, value);
            }
            CLogger.Info("return " + USESTANDARDAUDIOCHANNELDic[domainGuid]);
            return USESTANDARDAUDIOCHANNELDic[domainGuid];
        }

        /// <summary>
        /// Cached per domain. Unlike USESTANDARDAUDIOCHANNEL, the default here is true, so a domain
        /// with no USE1AUDIOCHANNELPOOL setting uses the single pool.
        /// </summary>
        public static bool GetSettingsValueUSE1AUDIOCHANNELPOOL(string domainGuid)
        {
            if (USE1AUDIOCHANNELPOOLDic == null)
            {
                USE1AUDIOCHANNELPOOLDic = new Dictionary<string, bool>();
            }
            if (!USE1AUDIOCHANNELPOOLDic.ContainsKey(domainGuid))
            {
                bool value = CContext.Controllers.Parameters.GetValue<bool>(
                    "USE1AUDIOCHANNELPOOL",
                    true,
                    domainGuid,
                    CTwsApplicationsGuids.Parse(CTwsApplicationsGuids.MSR));
                USE1AUDIOCHANNELPOOLDic.Add(domainGuid, value);
            }
            CLogger.Info("return " + USE1AUDIOCHANNELPOOLDic[domainGuid]);
            return USE1AUDIOCHANNELPOOLDic[domainGuid];
        }

        /// <summary>
        /// Cached per domain. Returns the empty string when SHAREDDIRECTORY is not set.
        /// </summary>
        public static string GetSettingsValueSHAREDDIRECTORY(string domainGuid)
        {
            if (SHAREDDIRECTORYDic == null)
            {
                SHAREDDIRECTORYDic = new Dictionary<string, string>();
            }
            if (!SHAREDDIRECTORYDic.ContainsKey(domainGuid))
            {
                string value = CContext.Controllers.Parameters.GetValue<string>(
                    "SHAREDDIRECTORY",
                    "",
                    domainGuid,
                    CTwsApplicationsGuids.Parse(CTwsApplicationsGuids.MSR));
                SHAREDDIRECTORYDic.Add(domainGuid, value);
            }
            CLogger.Info("return " + SHAREDDIRECTORYDic[domainGuid]);
            return SHAREDDIRECTORYDic[domainGuid];
        }

        /// <summary>
        /// Cached per domain. Returns the empty string when CONFERENCESERVERDIRECTORY is not set.
        /// </summary>
        public static string GetSettingsValueCONFERENCESERVERDIRECTORY(string domainGuid)
        {
            if (CONFERENCESERVERDIRECTORYDic == null)
            {
                CONFERENCESERVERDIRECTORYDic = new Dictionary<string, string>();
            }
            if (!CONFERENCESERVERDIRECTORYDic.ContainsKey(domainGuid))
            {
                string value = CContext.Controllers.Parameters.GetValue<string>(
                    "CONFERENCESERVERDIRECTORY",
                    "",
                    domainGuid,
                    CTwsApplicationsGuids.Parse(CTwsApplicationsGuids.MSR));
                CONFERENCESERVERDIRECTORYDic.Add(domainGuid, value);
            }
            CLogger.Info("return " + CONFERENCESERVERDIRECTORYDic[domainGuid]);
            return CONFERENCESERVERDIRECTORYDic[domainGuid];
        }
        #endregion

        /// <summary>
        /// Setting this does more than store the call. It copies the call state into
        /// _scriptParmState and, from the first connection, the direction, the contact and the
        /// redirected contact. It registers every connection id with the session cache and traces
        /// the result, so assign it whenever the call object changes.
        /// </summary>
        protected CGenericCCo CurrentCco
        {
            get
            {
                return _currentCco;
            }
            set
            {
                _currentCco = value;

                if (_currentCco != null)
                {
                    _scriptParmState = _currentCco.m_ccoState.ToString();

                    // Contact fields come only from connection 0. When there is none, every
                    // contact field keeps its previous value and only a trace line is written.
                    if ((_currentCco.m_Connections != null) && (_currentCco.m_Connections.Length > 0) && (_currentCco.m_Connections[0] != null))
                    {
                        _currentDir = _currentCco.m_Connections[0].m_connectionDirection;

                        if ((_currentCco.m_Connections[0] != null) && (_currentCco.m_Connections[0].m_Users != null) && (_currentCco.m_Connections[0].m_Users.Length > 0))
                        {
                            // A null first user leaves _contactNber and _contactGuid as they were,
                            // yet they are still copied into the script parameters below.
                            if (_currentCco.m_Connections[0].m_Users[0] != null)
                            {
                                _contactNber = _currentCco.m_Connections[0].m_Users[0].m_publicUserNumber;
                                // The user must be a CContact. Any other CGenericUser makes this
                                // cast throw out of the setter, after _currentCco and the state
                                // have already been stored.
                                _contactGuid = ((CContact)_currentCco.m_Connections[0].m_Users[0]).Guid;
                            }

                            // The last redirected user wins over the forwarded user. When both are
                            // null, the second contact fields keep their previous values.
                            CGenericUser lastRedirected = _currentCco.m_Connections[0].genericLastRedirectedUser ?? _currentCco.m_Connections[0].genericForwardedUser;
                            if (lastRedirected != null)
                            {
                                _contact2Nber = lastRedirected.m_publicUserNumber;
                                _contact2Guid = ((CContact)lastRedirected).Guid;
                            }
                        }
                        else
                        {
                            // With no users on the first connection, every contact field is
                            // cleared. Only this branch also clears _userGuid.
                            _contactGuid = string.Empty;
                            _contactNber = string.Empty;
                            _contact2Guid = string.Empty;
                            _contact2Nber = string.Empty;
                            _userGuid = string.Empty;
                        }

                        // Script parameters are refreshed from the contact fields on every
                        // assignment that has a first connection, including when those fields were
                        // just cleared.
                        _scriptParmDevice = _deviceNumber;
                        _scriptParmUser1 = _contactNber;
                        _scriptParmUser1Guid = _contactGuid;
                    }

                    else
                    {
                        ClTrace.WriteLine("a conn is null");
                    }

                    #region Add all call Ids
                    // Only a call with two or more connections registers its ids. Each non-null
                    // connection id is added to this room's session cache entry. Nothing is added
                    // when no key matches _currentSessionRoomId.
                    if ((_currentCco.m_Connections != null) && _currentCco.m_Connections.Length > 1)
                    {
                        string key = CSessionDeviceIDCache.Instance.GetKeyWithSessionRoomId(_currentSessionRoomId);
                        if (!string.IsNullOrEmpty(key))
                        {
                            _currentCco.m_Connections.ToList().ForEach(c =>
                                {
                                    if (c != null)
                                    {
                                        CSessionDeviceIDCache.Instance[key].AddCallId(c.m_connectionId);

                                    }
                                });
                        }
                    }
                    #endregion
                }
                else
                {
                    // Assigning null clears the contact fields and the conference flag and marks
                    // the state as not used. Unlike the empty-users branch, _userGuid is left as
                    // it was.
                    _contactGuid = string.Empty;
                    _contactNber = string.Empty;
                    _contact2Guid = string.Empty;
                    _contact2Nber = string.Empty;
                    _isInConference = false;

                    _scriptParmState = ECCoState.CCO_STATE_NOT_USED.ToString();
                }

                // Trace only. It logs the states of at most the first two connections.
                if ((_currentCco != null) && (_currentCco.m_Connections != null))
                {
                    if ((_currentCco.m_Connections.Length > 1) && (_currentCco.m_Connections[0] != null) && (_currentCco.m_Connections[1] != null))
                    {
                        ClTrace.WriteLine("of {0} CCo: m_ccoState = {1} - nbre de conn = {2} - conn[0].state = {3} - conn[1].state = {4}",
                            _deviceNumber, _currentCco.m_ccoState.ToString(), _currentCco.m_Connections.Length,
                            _currentCco.m_Connections[0].m_currentState.ToString(), _currentCco.m_Connections[1].m_currentState.ToString());
                    }
                    else if ((_currentCco.m_Connections.Length > 0) && (_currentCco.m_Connections[0] != null))
                    {
                        ClTrace.WriteLine("of {0} CCo: m_ccoState = {1} - nbre de conn = {2} - conn[0].state = {3}",
                            _deviceNumber, _currentCco.m_ccoState.ToString(), _currentCco.m_Connections.Length,
                            _currentCco.m_Connections[0].m_currentState.ToString());
                    }
                    else
                    {
                        ClTrace.WriteLine("of {0} CCo: m_ccoState = {1} - nbre de conn = {2}",
                            _deviceNumber, _currentCco.m_ccoState, _currentCco.m_Connections.Length);
                    }
                }
            }
        }

        /// <summary>
        /// True when there is no call object, or when the call object is in CCO_STATE_NOT_USED. Any
        /// other state counts as busy.
        /// </summary>
        public bool IsCurrentCCOFree
        {
            get
            {
                bool isFree = false;
                if (CurrentCco == null)
                {
                    isFree = true;
                }
                else if (CurrentCco.m_ccoState == ECCoState.CCO_STATE_NOT_USED)
                {
                    isFree = true;
                }
                return isFree;
            }
        }

        /// <summary>
        /// The room is free only when the audio call and the video side are both not used. For
        /// example, an idle audio call with video work still running reports CCO_STATE_USED.
        /// </summary>
        public ECCoState MediaRoomState
        {
            get
            {
                ECCoState state = (CCoState == ECCoState.CCO_STATE_NOT_USED && VideoCCoState == ECCoState.CCO_STATE_NOT_USED)
                    ? ECCoState.CCO_STATE_NOT_USED
                    : ECCoState.CCO_STATE_USED;
                return state;
            }
        }

        public ECCoState CCoState
        {
            get
            {
                if (CurrentCco != null)
                {
                    return CurrentCco.m_ccoState;
                }
                else
                {
                    return ECCoState.CCO_STATE_NOT_USED;
                }
            }
        }

        /// <summary>
        /// The video call object's own state takes precedence. Without one, any video work other
        /// than idle still counts as used, so a video job keeps the room busy even before a video
        /// call object exists.
        /// </summary>
        public ECCoState VideoCCoState
        {
            get
            {
                if (_currentVideoCco != null)
                {
                    return _currentVideoCco.m_ccoState;
                }
                if (_currentVideoWork != EDeviceWorkType.EDEVICEWORK_IDLE)
                {
                    return ECCoState.CCO_STATE_USED;
                }
                return ECCoState.CCO_STATE_NOT_USED;
            }
        }

        /// <summary>
        /// State of the connection that GetActiveConnection picks. Both no call and no active
        /// connection report CONNECTIONSTATE_IDLE.
        /// </summary>
        public EConnectionState ConnectionState
        {
            get
            {
                if (CurrentCco != null)
                {
                    CGenericConnection gConnection = CGenericCCo.GetActiveConnection(CurrentCco);
                    if (gConnection != null)
                    {
                        return gConnection.m_currentState;
                    }
                }
                return EConnectionState.CONNECTIONSTATE_IDLE;
            }
        }

        /// <summary>
        /// Play work takes precedence over record work. When both are idle, the idle play value is
        /// returned.
        /// </summary>
        public EDeviceWorkType CurrentWork
        {
            get
            {
                if (_currentPlayWork != EDeviceWorkType.EDEVICEWORK_IDLE)
                {
                    return _currentPlayWork;
                }
                if (_currentRecWork != EDeviceWorkType.EDEVICEWORK_IDLE)
                {
                    return _currentRecWork;
                }
                return _currentPlayWork;
            }
        }

        protected CApplication MSRApp
        {
            get
            {
                return CApplicationInfo.TWS_MSR;
            }
        }

        /// <summary>
        /// Read from the domain parameters on every access, not cached. The default is the MSR
        /// name.
        /// </summary>
        protected EMediaFileType MEDIAFILETYPESTORAGE
        {
            get
            {
                string type = CContext.Controllers.Parameters.GetParameterValueByDomain(_domainGuid, MSRApp.Guid, "MEDIAFILETYPE", EMediaFileType.MEDIAFILETYPE_MSR.ToString());
                // The stored text must equal an enum name exactly. For example,
                // "MEDIAFILETYPE_RIFFWAVE" maps to RIFFWAVE, while "wav" or any other value gives
                // MEDIAFILETYPE_UNDEF.
                EMediaFileType etype = type == EMediaFileType.MEDIAFILETYPE_WMV.ToString() ? EMediaFileType.MEDIAFILETYPE_WMV : type == EMediaFileType.MEDIAFILETYPE_MSR.ToString() ? EMediaFileType.MEDIAFILETYPE_MSR : type == EMediaFileType.MEDIAFILETYPE_RIFFWAVE.ToString() ? EMediaFileType.MEDIAFILETYPE_RIFFWAVE : EMediaFileType.MEDIAFILETYPE_UNDEF;
                return etype;
            }
        }

        /// <summary>
        /// Read from the domain parameters on each access. It is empty when not configured.
        /// </summary>
        protected string BYPASSFORWARDCODE
        {
            get
            {
                return CContext.Controllers.Parameters.GetParameterValueByDomain(_domainGuid, MSRApp.Guid, STWSMALParameter.BYPASSFORWARDCODE, string.Empty);
            }
        }

        public int LastRecordDuration
        {
            get { return _lastRecordDuration; }
        }

        public bool CanStartScript
        {
            get { return _canStartScript; }
        }

        public string DeviceGuid
        {
            get { return _deviceGuid; }
        }

        /// <summary>
        /// Falls back to the session cache when no user was set by StartDeviceMonitorEvent. A blank
        /// result from the cache is not stored, so the next call looks it up again.
        /// </summary>
        public string MonitorEventUserGuid
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_monitorEventUserGuid))
                {
                    // Locks the shared cache singleton so that this lookup does not interleave
                    // with other code that locks the same instance.
                    lock(CSessionDeviceIDCache.Instance)
                    {
                        var monitorEventUserGuid = CSessionDeviceIDCache.Instance.GetUserGuidWithSessionRoomId(_currentSessionRoomId);
                        if (!string.IsNullOrWhiteSpace(monitorEventUserGuid))
                        {
                            _monitorEventUserGuid = monitorEventUserGuid;
                        }
                    }
                }
                return _monitorEventUserGuid;
            }
        }

        public bool IsInConference
        {
            get { return _isInConference; }
        }

        public bool IsDeviceBooked
        {
            get
            {
                return _bookedDevice;
            }

            // Setting false empties _queueAnyEvt. The constructor assigns through this setter, and
            // so does CancelBookingDevice.
            set
            {
                _bookedDevice = value;
                if (!_bookedDevice)
                {
                    if (_queueAnyEvt != null)
                    {
                        _queueAnyEvt.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// True only when the active connection's media type is EMEDIATYPE_DATAAUDIO. No call
        /// object, no connections or no active connection give false.
        /// </summary>
        public bool IsAudioAndVideoCall
        {
            get
            {
                var isAudioAndVideoCall = false;
                if (CurrentCco != null && CurrentCco.m_Connections != null)
                {
                    CGenericConnection activeConnection = CGenericCCo.GetActiveConnection(CurrentCco);
                    if (activeConnection != null && activeConnection.m_mediaType == EMediaType.EMEDIATYPE_DATAAUDIO)
                    {
                        isAudioAndVideoCall = true;
                    }
                }
                return isAudioAndVideoCall;
            }
        }

        /// <summary>
        /// The getter fills the field lazily from the session cache while it is blank.
        /// </summary>
        public string AcceptVideoFrom
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_acceptVideoFrom))
                {
                    _acceptVideoFrom = CSessionDeviceIDCache.Instance.GetAcceptVideoFromNumberWithSessionRoomId(_currentSessionRoomId);
                }
                return _acceptVideoFrom;
            }
            // Writes the number into the session cache entry for this room, then reads it back, so
            // the field holds whatever the cache kept rather than the raw value assigned.
            set
            {
                _acceptVideoFrom = value;
                CSessionDeviceIDCache.Instance.AcceptVideoCallFrom(CSessionDeviceIDCache.Instance.GetKeyWithSessionRoomId(_currentSessionRoomId), _acceptVideoFrom);
                _acceptVideoFrom = CSessionDeviceIDCache.Instance.GetAcceptVideoFromNumberWithSessionRoomId(_currentSessionRoomId);
            }
        }

        /// <summary>
        /// Lazily filled from the session cache while blank, like AcceptVideoFrom.
        /// </summary>
        public string AcceptFrom
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_acceptFrom))
                {
                    _acceptFrom = CSessionDeviceIDCache.Instance.GetAcceptFromNumberWithSessionRoomId(_currentSessionRoomId);
                }
                return _acceptFrom;
            }
            set
            {
                _acceptFrom = value;
                // The cache takes both accepted numbers in one call, so this also resends the
                // current _acceptFrom2 field, which may be blank if AcceptFrom2 was never read or
                // set.
                CSessionDeviceIDCache.Instance.AcceptCallFrom(CSessionDeviceIDCache.Instance.GetKeyWithSessionRoomId(_currentSessionRoomId), _acceptFrom, _acceptFrom2, true);
                _acceptFrom = CSessionDeviceIDCache.Instance.GetAcceptFromNumberWithSessionRoomId(_currentSessionRoomId);
            }
        }

        public string AcceptFrom2
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_acceptFrom2))
                {
                    _acceptFrom2 = CSessionDeviceIDCache.Instance.GetAcceptFrom2NumberWithSessionRoomId(_currentSessionRoomId);
                }
                return _acceptFrom2;
            }
            set
            {
                _acceptFrom2 = value;
                // Sends the current _acceptFrom field together with the new second number, then
                // reads the second number back from the cache.
                CSessionDeviceIDCache.Instance.AcceptCallFrom(CSessionDeviceIDCache.Instance.GetKeyWithSessionRoomId(_currentSessionRoomId), _acceptFrom, _acceptFrom2, true);
                _acceptFrom2 = CSessionDeviceIDCache.Instance.GetAcceptFrom2NumberWithSessionRoomId(_currentSessionRoomId);
            }
        }

        /// <summary>
        /// Write-only. It replaces the shared device list for every room, and only when a different
        /// instance is assigned.
        /// </summary>
        public static Dictionary<string, List<string>> MediaDevicesList
        {
            set
            {
                if (mediaDevicesList != value)
                {
                    mediaDevicesList = value;
                }
            }
        }

        #region Protected variables

        protected string _defaultScriptFile = string.Empty;

        protected string _defaultScriptParam = string.Empty;

        protected string _acceptVideoFrom = string.Empty;

        protected string _acceptFrom = string.Empty;

        protected string _acceptFrom2 = string.Empty;
        #endregion
        private DateTime _lastEstablishedDate = DateTime.MinValue;

        public string _currentWaitEventId = string.Empty;

        public string _currentConferenceId = "";

        #region Media Room instance constructor
        /// <summary>
        /// Copies the device identity and the providers, creates every wait handle in the signaled
        /// state, creates the shared static lists if no earlier room did, and resets the work,
        /// script and conference fields to idle or empty values. The booking timer is not created
        /// here; BookingDeviceTimeoutStart does that.
        /// </summary>
        public CMediaRoom(CDevice device, IGenericMonitor genericMonitor,
            int roomId, CGenericEventProvider gEvtProvider, CGenericEventProvider gConfEvtProvider)
        {
            ClTrace.WriteLine("({0})", roomId);

            _roomId = roomId;
            this._genericEvtProvider = gEvtProvider;
            this._genericConfEvtProvider = gConfEvtProvider;
            _genericMonitor = genericMonitor;

            _deviceObj = device;
            _deviceNumber = device.Number;
            _deviceGuid = device.Guid;
            _domainGuid = device.DomainGuid;

            _isExternalCallControlEvent = false;

            _canStartScript = true;
            _manualScriptType = EScriptType.NOT_USED;

            if (_evtInternalCallEvent == null)
            {
                _evtInternalCallEvent = new ManualResetEvent(true);
            }
            if (_evtVoiceEvent == null)
            {
                _evtVoiceEvent = new ManualResetEvent(true);
            }

            if (_evtConfEvent == null)
            {
                _evtConfEvent = new ManualResetEvent(true);
            }

            if (_evtDTMFEvent == null)
            {
                _evtDTMFEvent = new ManualResetEvent(true);
            }

            if (_evtANYEvent == null)
            {
                _evtANYEvent = new ManualResetEvent(true);
            }

            if (_evtWaitConsultationCallEvent == null)
            {
                _evtWaitConsultationCallEvent = new ManualResetEvent(true);
            }

            if (_evtCurrentCcoEvent == null)
            {
                _evtCurrentCcoEvent = new ManualResetEvent(true);
            }

            if (_evtRecordConverted == null)
            {
                _evtRecordConverted = new ManualResetEvent(true);
            }
            if (_evtPlayStopped == null)
            {
                _evtPlayStopped = new ManualResetEvent(true);
            }
            if (_autoResetEvtSignalMediaStarted == null)
            {
                _autoResetEvtSignalMediaStarted = new AutoResetEvent(true);
            }

            // Static, so this runs only for the first room constructed, and every later room adds
            // to the same dictionary.
            if (conferenceAutoResetEvtList == null)
            {
                conferenceAutoResetEvtList = new Dictionary<string, AutoResetEvent>();
            }

            if (_verificationForPHPList == null)
            {
                _verificationForPHPList = new DoubleDeliveredEvtsList();
            }
            if (_verificationForScriptList == null)
            {
                _verificationForScriptList = new DoubleDeliveredEvtsList();
            }

            // Unlike the handles above, this one is always replaced and starts non-signaled.
            _evtBookingDeviceTimeout = new AutoResetEvent(false);

            if (_queueAnyEvt == null)
            {
                // The queue name carries this device's guid, set just above from the device.
                _queueAnyEvt = new EventQueue<CGenericMediaDeviceEvent>("queueAnyEvt", _deviceGuid);
            }

            _defaultScriptEvent = EScriptStartEvent.EVT_UNDEFINED;

            //pour prise en compte priorité de gestion des scripts, un script spécifique en cours d'exécution n'est pas interrompu
            //par l'exécution du script par défaut
            _defaultScriptType = EScriptType.DEFAULT;
            _defaultScriptFile = string.Empty;
            _defaultScriptParam = string.Empty;

            _vmNumberDevice = string.Empty;
            _bfDTMF = string.Empty;
            _stopPlayByRecvDTMF = false;

            // Assigned through the property so that the queue created above is cleared as part of
            // unbooking.
            IsDeviceBooked = false;

            _isInConference = false;

            // Starting the inactivity clock at construction gives a fresh room a defined
            // last-action time before any booking.
            _lastDeviceActionDate = DateTime.Now;

            _currentPlayWork = EDeviceWorkType.EDEVICEWORK_IDLE;
            _currentRecWork = EDeviceWorkType.EDEVICEWORK_IDLE;
            
            _currentVideoWork = EDeviceWorkType.EDEVICEWORK_IDLE;

            _currentActiveCallID = string.Empty;

            _lastRecordDuration = 0;

            _currentConferenceId = "";
            _waitingDTMFEvt = false;
            _waitingVoiceEvt = false;
            _waitingConferenceEvt = false;
        }
        #endregion

        /// <summary>
        /// No lease: a published room stays published for the life of the service.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Only rooms using EPROT_GENERIC shut down the shared generic monitor; any other protocol
        /// does nothing here.
        /// </summary>
        public void ShutDown()
        {
            if (_protocolType == EProtocol.EPROT_GENERIC)
            {
                _genericMonitor.Shutdown();
            }
        }

        private DateTime _lastDeviceActionDate;
        private int _deviceInactivityTimeOut;
        private System.Threading.Timer _timerBookingDevice;
        private AutoResetEvent _evtBookingDeviceTimeout;

        /// <summary>
        /// Records the action time. If a booking timer exists, true starts it and false parks it;
        /// without a timer, only the date changes.
        /// </summary>
        private void SetLastDeviceAction(bool isInInactivity)
        {
            _lastDeviceActionDate = DateTime.Now;
            if (_timerBookingDevice != null)
            {
                if (isInInactivity)
                {
                    ClTrace.WriteLine("({0}) - deviceInactivityTimeOut = {1}", _deviceNumber, _deviceInactivityTimeOut);
                    // Due time 0 makes the callback run at once, and then every timeout + 1 ms.
                    // For example, a timeout of 30000 gives a first call immediately and then one
                    // every 30001 ms; a timeout of 0 gives a 1 ms period.
                    _timerBookingDevice.Change(0, _deviceInactivityTimeOut + 1);
                }
                else
                {
                    ClTrace.WriteLine("({0}) - timeout = infinite", _deviceNumber);
                    // Infinite for both due time and period stops the callbacks but keeps the
                    // timer, so a later SetLastDeviceAction(true) can restart it.
                    _timerBookingDevice.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }

        public void StartDeviceMonitorEvent(string userGuid)
        {
            ClTrace.WriteLine("({0}) - userGuid = {1}", _deviceNumber, userGuid);
            _monitorEventUserGuid = userGuid;
        }

        public void StopDeviceMonitorEvent()
        {
            ClTrace.WriteLine("({0})", _deviceNumber);
            _monitorEventUserGuid = string.Empty;
        }

        /// <summary>
        ///  Cancel the booking of this device
        /// </summary>
		public void CancelBookingDevice()
        {
            ClTrace.WriteLine("({0}) - IsDeviceBooked = false;", _deviceNumber);
            // Unbooking through the property also drops any events still queued for this room.
            IsDeviceBooked = false;

            if (_timerBookingDevice != null)
            {
                ClTrace.WriteLine("({0}) - timeout = infinite;", _deviceNumber);
                // The timer is parked, not disposed, so BookingDeviceTimeoutStart or
                // SetLastDeviceAction can use it again.
                _timerBookingDevice.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private const int FreeBookingDeviceTimeOut = 1000; //1s

        private string _monitorEventUserGuid;

        /// <summary>
        /// Stores the inactivity timeout, replaces the booking timer and starts it through
        /// SetLastDeviceAction(true), so BookingDeviceTimeoutThread runs at once and then
        /// periodically. If the room already holds a conference id, the device is added again to
        /// that conference. Exceptions are only traced, so the caller is not told of a failure.
        /// </summary>
        public void BookingDeviceTimeoutStart(int timeout)
        {
            try
            {
                ClTrace.WriteLine("({0}) - timeout = {1};", _deviceNumber, timeout);

                TimerCallback callbackThread = new TimerCallback(BookingDeviceTimeoutThread);
                _deviceInactivityTimeOut = timeout;
                // The timer is created with no due time or period, so it stays idle until
                // SetLastDeviceAction changes it. Calling this again disposes the earlier timer
                // before replacing it, so that one fires no more.
                if (_timerBookingDevice != null)
                {
                    _timerBookingDevice.Dispose();
                }
                _timerBookingDevice = new System.Threading.Timer(callbackThread);
                SetLastDeviceAction(true);

                // With an empty conference id this step is skipped and only the timer is set up.
                if (!String.IsNullOrEmpty(_currentConferenceId))
                {
                    AddConferenceDevice(_currentSessionRoomId, _currentConferenceId);

                }
            }
            catch (Exception e)
            {
                // The message is traced along with the requested timeout, and the exception is
                // swallowed here.
                ClTrace.WriteLine("Exception ({1}): {0}", e.Message, timeout);
            }
        }
    }
}
