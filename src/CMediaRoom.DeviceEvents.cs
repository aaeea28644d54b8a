/*
 * Handles the events that reach one media device: server connect and disconnect notices, call
 * (CCo) events, out-of-band DTMF and wrapped media-device events. OnDeviceEvent sends call events
 * down a video path or an audio path. It forwards them to SendEventThread on a background thread
 * and runs per-state handlers (onPredelivered, onDelivered, onCCoActive, onCCoFree). Those
 * handlers update the current CCo and set the wait handles (_evtInternalCallEvent, _evtANYEvent
 * and others). OnMediaDeviceEvent queues voice events, runs the play and record callbacks and
 * forwards a copy to a monitoring user or, for TWS-VIS, to the conference. onPredelivered accepts
 * or rejects a ringing incoming call based on the application, the booking, the session flag and
 * the AcceptFrom numbers.
 */
using System;
using System.Linq;
using Telvirex.TWS.GenericClass;
using System.Threading;
using TWS_Logger;
using TWS_Constants;
using Telvirex.TWS.MediaService;
using System.Runtime.Remoting.Lifetime;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Security.Cryptography;
using TWS_Context;
using TWS_ApplicationsController;

namespace Telvirex.TWS.MediaService
{
    public partial class CMediaRoom : MarshalByRefObject, IGenericMediaDeviceInterface
    {
        #region IGenericMediaDeviceInterface implementation

        /// <summary>
        /// Entry point for one event from the server side. Exactly one branch runs, chosen in this
        /// order: server event, call event, DTMF event, then a wrapped CGenericMediaDeviceEvent.
        /// Any other event is only traced. A server Disconnected with a current CCo calls this
        /// method again with a synthetic Free event.
        /// </summary>
        public void OnDeviceEvent(object gEvent)
        {
            // The cast uses "as", so an object of another type gives null here rather than an
            // exception at the cast.
            CGenericEvent evt = gEvent as CGenericEvent;
            TWS_Logger.ClTrace.WriteLine("({0}) Event: {1}", this._deviceNumber, evt.eventType);

            // The thread is created for every event, but each call starts it at most once. It
            // starts only on the video Established or Disconnected branches and on the non-empty
            // audio branch. Each start passes a tuple of session key, conference id, CCo list and
            // media events (null on the audio path).
            Thread evtThread = new Thread(SendEventThread);
            evtThread.IsBackground = true;

            if (evt.genericServerEvent != null)
            {
                CGenericServerEvent serverEvt = evt.genericServerEvent;
                // Only the exact, case-sensitive text "Disconnected" counts as a disconnect; any
                // other server message marks the server ready again.
                if (serverEvt.message == "Disconnected")
                {
                    // Server disconnected
                    _isServerDisconnected = true;                    
                    TWS_Logger.ClTrace.WriteLine("CGenericServerEvent of {0} : {1} - {2}", _deviceNumber, serverEvt.message, serverEvt.reason);

                    // A CCo that is still busy is cleared on the device before the synthetic Free
                    // below is built from its ids.
                    if(_currentCco != null && this.CCoState != ECCoState.Free)
                    {
                        ClearConnectionActive();
                    }

                    if (_currentCco != null)
                    {
                        // The synthetic CCo keeps the ids of the current CCo but has state Free
                        // and type None, so the handlers see the current call being freed.
                        CGenericCCo cco = new CGenericCCo();
                        cco.m_ccoId = _currentCco.m_ccoId;
                        cco.m_ccoState = ECCoState.Free;
                        cco.m_ccoType = ECCoType.None;
                        cco.m_conferenceBridgeId = _currentCco.m_conferenceBridgeId;
                        cco.m_Id = this.CurrentCco.m_Id;
                        cco.m_lastActiveConnexionId = _currentCco.m_lastActiveConnexionId;
                        // A single connection in the Disconnected state is attached for this
                        // device, with an empty third constructor argument.
                        CGenericConnection cnx = new CGenericConnection(_domainGuid, _deviceGuid, string.Empty);
                        cnx.m_deviceNumber = _deviceNumber;
                        cnx.m_currentState = EConnectionState.Disconnected;
                        cco.m_Connections = new CGenericConnection[1] { cnx };
                        CGenericCCo[] ccos = new CGenericCCo[1] { cco };
                        CGenericEvent cgenEvt = new CGenericEvent(_userGuid, string.Empty, _currentSessionRoomId, ccos);

                        TWS_Logger.ClTrace.WriteLine("free cco");    
                        // The synthetic event goes through this same method, so it is dispatched
                        // exactly like a Free event from the server.
                        OnDeviceEvent(cgenEvt);
                    }
                    else
                    {
                        TWS_Logger.ClTrace.WriteLine("currentCco = null");
                    }   
                }
                else
                {
                    // Server ready to send events
                    _isServerDisconnected = false;
                    TWS_Logger.ClTrace.WriteLine("CGenericServerEvent: {0}", serverEvt.message);
                }
            }
            else if (evt.genericCallEvent != null)
            {
                CGenericMediaDeviceEvent mdevt = null;
                CGenericCCo[] ccoList = null;

                // normalize event
                CGenericEvent nevt = CGenericCCo.NormalizeCallEvent(_domainGuid, evt);
                ccoList = nevt.genericCallEvent;

                // This copy is taken before any handler runs. The thread tuple and the conference
                // events carry it even if a handler changes _currentConferenceId.
                string currentConferenceId = this._currentConferenceId;

                string sessionkey = CSessionDeviceIDCache.Instance.GetKeyWithSessionRoomId(_currentSessionRoomId);

                // The event takes the video path only when the first connection of the first CCo
                // is a Video connection. Everything else, including a CCo with no connections or
                // an empty CCo list, takes the audio path.
                if (ccoList.Length > 0 && ccoList[0] != null && ccoList[0].m_Connections != null && ccoList[0].m_Connections.Length > 0 && ccoList[0].m_Connections[0] != null && ccoList[0].m_Connections[0].m_mediaType == EMediaType.Video)
                {
                    // A released video connection sends nothing, and _currentVideoCco keeps its
                    // previous value.
                    if (CGenericCCo.GetActiveConnectionState(ccoList[0]) == EConnectionState.Released)
                    {
                        // Connection already released can stop
                    }
                    else
                    {
                        // The video CCo has the same id as the audio CCo still held as busy. A
                        // fake audio Free is sent first so that the audio state is released before
                        // the CCo is adopted as video; a video Free releases the video side alone.
                        if (this._currentCco != null && this._currentCco.m_ccoState != ECCoState.Free && this._currentCco.m_ccoId == ccoList[0].m_ccoId && ccoList[0].m_ccoState != ECCoState.Free)
                        {
                            TWS_Logger.ClTrace.WriteLine("before isAudioStateFree = {0} - VideoState = {1} - MediaState = {2}", IsCurrentCCOFree.ToString(), VideoCCoState.ToString(), MediaRoomState.ToString());

                            SendFakeCCoFree(EMediaType.Audio, true);

                            TWS_Logger.ClTrace.WriteLine("after isAudioStateFree = {0} - VideoState = {1} - MediaState = {2}", IsCurrentCCOFree.ToString(), VideoCCoState.ToString(), MediaRoomState.ToString());
                        }

                        // The CCo is adopted as the current video CCo for any state other than
                        // Released, even when neither branch below sends an event.
                        this._currentVideoCco = ccoList[0];                        

                        CGenericConnection conn = CGenericCCo.GetActiveConnection(ccoList[0]);

                        // For an Established video connection, a conference Left event is sent on
                        // the thread. The video work then becomes CONFERENCE_JOIN, and the device
                        // joins the conference with the second argument true. Connection states
                        // other than Established and Disconnected send nothing.
                        if (conn != null && conn.m_currentState == EConnectionState.Established)
                        {
                            mdevt = new CGenericMediaDeviceEvent(EGenericConferenceEvent.Left, currentConferenceId);

                            evtThread.Start(new Tuple<string, string, CGenericCCo[], CGenericMediaDeviceEvent[]>(sessionkey, currentConferenceId, ccoList, new CGenericMediaDeviceEvent[1] { mdevt }));
                            this._currentVideoWork = EDeviceWorkType.CONFERENCE_JOIN;
                            JoinConferenceMedia(this._currentConferenceId, true);
                        }
                        else if (conn != null && conn.m_currentState == EConnectionState.Disconnected)
                        {
                            // For a Disconnected video connection, a DisConnected conference event
                            // is sent, the video work is reset to NONE, and the video CCo is
                            // released through onCCoVideoFree.
                            mdevt = new CGenericMediaDeviceEvent(EGenericConferenceEvent.DisConnected, currentConferenceId);

                            evtThread.Start(new Tuple<string, string, CGenericCCo[], CGenericMediaDeviceEvent[]>(sessionkey, currentConferenceId, ccoList, new CGenericMediaDeviceEvent[1] { mdevt }));
                            this._currentVideoWork = EDeviceWorkType.NONE;
                            onCCoVideoFree(ccoList[0]);
                        }                        
                    }
                }
                else
                {
                    TWS_Logger.ClTrace.WriteLine("CGenericCCo[]: {0} - is Local Evt prefered?={1} - is it a Supervision Event?={2} - event user={3}", ccoList.Length, _isLocalEventsPrefered, _isExternalCallControlEvent, evt.userGuid);
                    // Any call event on the audio path clears the server-disconnected flag, even
                    // though no server event arrived.
                    _isServerDisconnected = false;
                    if (ccoList != null && ccoList.Length > 0)
                    {
                        {
                            // This mirrors the video path: the CCo id matches a busy video CCo, so
                            // a fake video Free is sent before the event is handled as audio; an
                            // audio Free (such as the fake one above) releases the audio side alone.
                            if (this._currentVideoCco != null && this._currentVideoCco.m_ccoState != ECCoState.Free && this._currentVideoCco.m_ccoId == ccoList[0].m_ccoId && ccoList[0].m_ccoState != ECCoState.Free)
                            {
                                TWS_Logger.ClTrace.WriteLine("before isAudioStateFree = {0} - VideoState = {1} - MediaState = {2}", IsCurrentCCOFree.ToString(), VideoCCoState.ToString(), MediaRoomState.ToString());

                                SendFakeCCoFree(EMediaType.Video, false);

                                TWS_Logger.ClTrace.WriteLine("after isAudioStateFree = {0} - VideoState = {1} - MediaState = {2}", IsCurrentCCOFree.ToString(), VideoCCoState.ToString(), MediaRoomState.ToString());
                            }

                            // A Free CCo first ends any running play or record work with a
                            // synthetic completion event. Example: _currentPlayWork is PLAY, so
                            // PlaybackCompleted goes through OnMediaDeviceEvent before the Free is
                            // queued. When both play and record are running, play wins.
                            if (ccoList[0] != null && ccoList[0].m_ccoState == ECCoState.Free)
                            {
                                EGenericVoiceEvent voiceEvt = this._currentPlayWork == EDeviceWorkType.PLAY ? EGenericVoiceEvent.PlaybackCompleted : this._currentRecWork == EDeviceWorkType.RECORD ? EGenericVoiceEvent.RecordCompleted : EGenericVoiceEvent.None;
                                if (voiceEvt != EGenericVoiceEvent.None)
                                {
                                    OnMediaDeviceEvent(new CGenericMediaDeviceEvent(voiceEvt, ""));
                                }
                            }

                            // The thread starts before the state switch, so forwarding runs in
                            // parallel with the handlers below. Because no media events are
                            // passed, it carries only the CCo list.
                            evtThread.Start(new Tuple<string, string, CGenericCCo[], CGenericMediaDeviceEvent[]>(sessionkey, currentConferenceId, ccoList, null));

                            TWS_Logger.ClTrace.WriteLine("CGenericCCo[]: {0}, no conn", ccoList[0].m_ccoState.ToString());

                            // Only Delivering, Originating, Active and Free have handlers; any
                            // other state is only forwarded by the thread started above.
                            switch (ccoList[0].m_ccoState)
                            {
                                case ECCoState.Delivering:
                                    {
                                        if (CGenericCCo.GetActiveConnectionState(ccoList[0]) == EConnectionState.Released)
                                        {
                                            // Connection already released can stop
                                            break;
                                        }

                                        // The order matters. onPredelivered accepts or rejects the
                                        // ringing call first. AvoidMediaDeviceDialog may then
                                        // clear it. Only after that is the call event queued and
                                        // the CCo made current in onDelivered.
                                        onPredelivered(ccoList[0]);
                                        this.AvoidMediaDeviceDialog(ccoList[0]);
                                        mdevt = new CGenericMediaDeviceEvent(true, EGenericMediaDeviceEventType.CALL, ccoList[0]);
                                        QueueCallEvent(mdevt);
                                        onDelivered(ccoList[0]);
                                        break;
                                    }
                                case ECCoState.Originating:
                                    {
                                        if (CGenericCCo.GetActiveConnectionState(ccoList[0]) == EConnectionState.Released)
                                        {
                                            // Connection already released can stop
                                            break;
                                        }

                                        // An established outgoing call to a number listed as a
                                        // media device of this domain is cleared here before
                                        // anything is queued.
                                        this.AvoidMediaDeviceDialog(ccoList[0]);
                                        mdevt = new CGenericMediaDeviceEvent(true, EGenericMediaDeviceEventType.CALL, ccoList[0]);
                                        var activeConnection = CGenericCCo.GetActiveConnection(ccoList[0]);
                                        // As for Delivering: the CCo is current before its event is
                                        // queued, and the waiters are woken once it is queued.
                                        onCCoActive(ccoList[0]);
                                        QueueCallEvent(mdevt);
                                        _evtInternalCallEvent.Set();
                                        _evtANYEvent.Set();
                                        break;
                                    }
                                case ECCoState.Active:
                                    {
                                        // Unlike Originating, an Active CCo is queued before
                                        // onCCoActive updates the current CCo.
                                        mdevt = new CGenericMediaDeviceEvent(true, EGenericMediaDeviceEventType.CALL, ccoList[0]);
                                        QueueCallEvent(mdevt);
                                        onCCoActive(ccoList[0]);
                                        break;
                                    }
                                case ECCoState.Free:
                                    {
                                        // A Free CCo is queued as a FREE media event and then
                                        // released through onCCoFree.
                                        mdevt = new CGenericMediaDeviceEvent(true, EGenericMediaDeviceEventType.FREE, ccoList[0]);
                                        QueueCallEvent(mdevt);
                                        onCCoFree(ccoList[0]);
                                        break;
                                    }
                            }
                        }
                    }
                    else
                    {
                        // An empty CCo list is treated as a Free with no CCo.
                        onCCoFree(null);
                    }
                }
            }
            else if (evt.genericDTMFEvent != null)
            {
                // Out-of-band DTMF arrives as its own event type, separate from in-band DTMF,
                // which arrives as a media-device event.
                onDTMFreceivedOutband(evt.genericDTMFEvent);
            }
            else if ((evt.objectEvent != null) && (evt.objectEvent is CGenericMediaDeviceEvent))
            {
                // Media events wrapped in a generic event go through the same handling as direct
                // media events.
                OnMediaDeviceEvent((CGenericMediaDeviceEvent)evt.objectEvent);
            }
            TWS_Logger.ClTrace.WriteLine("({0}) - END", this._deviceNumber);
        }

        /// <summary>
        /// Dispatches a media-device event by type: voice events are queued and passed to the
        /// play/record callbacks, conference events go to OnConferenceEvent and DTMF goes to
        /// onDTMFreceivedInband. Unless suppressed, a copy is then forwarded to the monitoring user
        /// or to the conference.
        /// </summary>
        public void OnMediaDeviceEvent(CGenericMediaDeviceEvent genericMediaEvt)
        {
            // Stays true except for a playback completion that arrives while a recording is also
            // running.
            bool voiceNotifyNeeded = true;
            string confId = this._currentConferenceId;

            // The session key is resolved from the session room id and becomes the last argument
            // of a forwarded event.
            string key = CSessionDeviceIDCache.Instance.GetKeyWithSessionRoomId(_currentSessionRoomId);

            TWS_Logger.ClTrace.WriteLine("({0}) - eventType={1}, voiceEvt={2}, confEvt={3}, dtmfEvt={4}, app={5}", _deviceNumber, genericMediaEvt._eventType, genericMediaEvt._voiceEvent, genericMediaEvt._confEvent, genericMediaEvt._dtmfEvent, _app);

            if (genericMediaEvt._eventType == EGenericMediaDeviceEventType.VOICE)
            {
                switch (genericMediaEvt._voiceEvent)
                {
                    case EGenericVoiceEvent.PlaybackStarted:
                        {
                            QueueVoiceEvent(genericMediaEvt);

                            onPlayStarted(genericMediaEvt);
                            break;
                        }
                    case EGenericVoiceEvent.PlaybackCompleted:
                        {
                            // There are three cases. Playing without recording is queued and
                            // stopped. Playing while recording is not queued, and its forwarding
                            // is suppressed. With no PLAY work, nothing is queued, but the event
                            // is still forwarded below.
                            if (this._currentPlayWork == EDeviceWorkType.PLAY && this._currentRecWork != EDeviceWorkType.RECORD)
                            {
                                QueueVoiceEvent(genericMediaEvt);
                                onPlayStopped(genericMediaEvt);
                            }
                            else if (this._currentPlayWork == EDeviceWorkType.PLAY && this._currentRecWork == EDeviceWorkType.RECORD)
                            {
                                voiceNotifyNeeded = false;
                                TWS_Logger.ClTrace.WriteLine("stopPlay will not be sent cause {0} and {1}", this._currentPlayWork, this._currentRecWork);
                            }
                            break;
                        }
                    case EGenericVoiceEvent.RecordStarted:
                        {
                            QueueVoiceEvent(genericMediaEvt);
                            onRecordStarted(genericMediaEvt);
                            break;
                        }
                    case EGenericVoiceEvent.RecordCompleted:
                        {
                            QueueVoiceEvent(genericMediaEvt);
                            onRecordStopped(genericMediaEvt);
                            // The duration is set after onRecordStopped has run, so the forwarded
                            // copy below carries the value _lastRecordDuration holds at that
                            // point.
                            genericMediaEvt._recordDuration = _lastRecordDuration;
                            break;
                        }
                    // A RecordStopped is queued and its waiters are released. A copy turned into
                    // RecordCompleted is then handled recursively. That inner call is queued and
                    // forwarded before this outer RecordStopped is forwarded.
                    case EGenericVoiceEvent.RecordStopped:
                        {
                            QueueVoiceEvent(genericMediaEvt);
                            _evtVoiceEvent.Set();

                            CGenericMediaDeviceEvent recordCompletedEvt = TWS_Constants.CTools.CopyObject<CGenericMediaDeviceEvent, CGenericMediaDeviceEvent>(genericMediaEvt);
                            recordCompletedEvt._voiceEvent = EGenericVoiceEvent.RecordCompleted;
                            // The 500 ms pause blocks the calling thread before the synthetic
                            // RecordCompleted is handled.
                            Thread.Sleep(500);
                            OnMediaDeviceEvent(recordCompletedEvt);
                            break;
                        }
                    // A channel error releases threads waiting on _evtVoiceEvent, as RecordStopped
                    // does, but is not passed to any play or record callback.
                    case EGenericVoiceEvent.gen_EVENT_VOICE_CHANNEL_ERROR:
                        {
                            QueueVoiceEvent(genericMediaEvt);
                            _evtVoiceEvent.Set();
                            break;
                        }
                }
            }
            else if (genericMediaEvt._eventType == EGenericMediaDeviceEventType.CONFERENCE)
            {
                OnConferenceEvent(genericMediaEvt);
            }
            else if (genericMediaEvt._eventType == EGenericMediaDeviceEventType.DTMF)
            {
                onDTMFreceivedInband(genericMediaEvt);
            }

            if (voiceNotifyNeeded)
            {
                // Forwarding needs either an event provider and a monitoring user, or the TWS-VIS
                // application with a conference provider and a conference id.
                if ((_genericEvtProvider != null && !string.IsNullOrEmpty(MonitorEventUserGuid)) ||
                    ((_app == "TWS-VIS") && (_genericConfEvtProvider != null && !string.IsNullOrEmpty(confId))))
                {
                    CGenericMediaDeviceEvent genEvent = null;
                    CGenericEvent evt = null;
                    // Only the voice event type is carried into the forwarded copy. A conference
                    // or DTMF event is forwarded with whatever _voiceEvent it holds.
                    genEvent = new CGenericMediaDeviceEvent(genericMediaEvt._voiceEvent, "");
                    // A duration of zero or less is not copied, so the copy keeps its constructor
                    // default.
                    if (genericMediaEvt._recordDuration > 0)
                    {
                        genEvent._recordDuration = genericMediaEvt._recordDuration;
                    }
                    // Outside TWS-VIS, the event is addressed to the monitoring user with the
                    // session key.
                    if (!string.IsNullOrEmpty(MonitorEventUserGuid) && _app != "TWS-VIS")
                    {
                        evt = new CGenericEvent(EEventType.MEDIADEVICE, MonitorEventUserGuid, string.Empty, key, genEvent);
                    }
                    else if (_app == "TWS-VIS" && !string.IsNullOrEmpty(confId))
                    {
                        // send conference event as normal
                        genEvent = new CGenericMediaDeviceEvent(genericMediaEvt._voiceEvent, "");
                        // The copy is rebuilt here, so a record duration set above is not
                        // forwarded for TWS-VIS; the event is addressed to the conference id.
                        evt = new CGenericEvent(EEventType.MEDIADEVICE, string.Empty, confId.ToString(), key, genEvent);
                    }
                    
                    // A TWS-VIS device with a monitoring user but no conference id passes the
                    // outer test, but evt stays null and nothing is sent.
                    if (!string.IsNullOrEmpty(MonitorEventUserGuid) && _app != "TWS-VIS" && evt != null)
                    {
                        _genericEvtProvider.sendGenericEvent(evt, false);

                        // debug
                        if (evt.eventType == EEventType.MEDIADEVICE.ToString() && evt.genericMediaDeviceEvent != null && evt.genericMediaDeviceEvent._recordDuration >= 0)
                        {
                            // This trace runs for every forwarded media event whose duration is
                            // zero or more, not only for record events.
                            TWS_Logger.ClTrace.WriteLine("Send record event duration=" + evt.genericMediaDeviceEvent._recordDuration + " ms");
                        }
                    }
                    else if (_app == "TWS-VIS" && !string.IsNullOrEmpty(confId) && evt != null)
                    {
                        _genericConfEvtProvider.sendGenericEvent(evt, false);
                    }

                }
            }
        }
        
        /// <summary>
        /// Clears an established outgoing call whose first connection's user number is registered
        /// as a media device of this domain. It records that the call was cleared for this reason
        /// in _connectionClearedCauseOfMediaDeviceDialog.
        /// </summary>
        private void AvoidMediaDeviceDialog(CGenericCCo cco)
        {
            string user = string.Empty;
            
            // Only a CCo whose first connection is Established is checked; anything else returns
            // without action.
            if (cco == null || cco.m_Connections == null || cco.m_Connections.Length <= 0 || cco.m_Connections[0] == null || cco.m_Connections[0].m_currentState != EConnectionState.Established)
            {
                return;
            }

            if (cco != null && cco.m_Connections != null && cco.m_Connections.Length > 0 && cco.m_Connections[0].m_Users != null && cco.m_Connections[0].m_Users.Length > 0)
            {
                // Only the first user of the first connection is checked. With no users, the
                // lookup below uses an empty user string.
                user = cco.m_Connections[0].m_Users[0].m_publicUserNumber;
            }
            
            TWS_Logger.ClTrace.WriteLine("(device = {0}) - user = {1}", this._deviceNumber, user);
            // Both conditions are needed: the user is listed as a media device of this domain, and
            // the first connection is an origination. An incoming call is left alone.
            if (CMediaRoom.mediaDevicesList.ContainsKey(_domainGuid) && CMediaRoom.mediaDevicesList[_domainGuid] != null && CMediaRoom.mediaDevicesList[_domainGuid].Contains(user) &&
                cco != null && cco.m_Connections != null && cco.m_Connections.Length > 0 &&
                cco.m_Connections[0].m_connectionDirection == EConnectionDirection.Origination)
            {                
                TWS_Logger.ClTrace.WriteLine("(device = {0}) - ClearConnection() - cause: calling media device {1}", _deviceNumber, user);
                ClearConnectionActive();
                _connectionClearedCauseOfMediaDeviceDialog = true;
            }
            else
            {
                TWS_Logger.ClTrace.WriteLine("(device = {0}) - continue OK - no media device or incoming call", this._deviceNumber);
            }
        }

        /// <summary>
        /// Decides whether a ringing incoming call is accepted or rejected, then sets the call wait
        /// handles. It also fills _tmpApp with the application name that governs the call. The
        /// return value is always 0.
        /// </summary>
        private int onPredelivered(CGenericCCo cco)
        {
            int ret = 0;
            string contact = CGenericCCo.GetContactNumberFromActiveConnection(cco);
            // A contact containing at least one digit is used as-is. Otherwise it is mapped from
            // PBX form to caller form by the domain dialing plan.
            string origContact = Regex.IsMatch(contact, @"\d") ? contact : CContext.Controllers.DialingPlan.NormalizeNumberFromPbxToCaller(this._domainGuid, contact);

            contact = CGenericCCo.GetContact2NumberFromActiveConnection(cco);
            string origContact2 = Regex.IsMatch(contact, @"\d") ? contact : CContext.Controllers.DialingPlan.NormalizeNumberFromPbxToCaller(this._domainGuid, contact);
            bool processISA = true;

            CGenericConnection activeConnection = CGenericCCo.GetActiveConnection(cco);
            TWS_Logger.ClTrace.WriteLine("device = {0} - user = {1} - acceptFrom = {2} - remContact = {3} - acceptFrom2 = {4} - app={5}", this._deviceNumber, origContact, AcceptFrom, origContact2, AcceptFrom2, this._app);
            
            // Only an incoming connection that is ringing is handled; for any other CCo this
            // method returns 0 without accepting, rejecting or signalling.
            if (activeConnection != null && activeConnection.m_connectionDirection == EConnectionDirection.Incoming && activeConnection.m_currentState == EConnectionState.Ringing)
            {
                // processISA set to true means the call is rejected, and false means it is
                // accepted. Each &= can only turn an earlier reject into an accept. A domain
                // with no entry in mediaDevicesList has no media device to call from.
                processISA &= (CMediaRoom.mediaDevicesList.ContainsKey(this._domainGuid) && CMediaRoom.mediaDevicesList[this._domainGuid].Contains(origContact) ||
                    !(cco != null && cco.m_Connections != null && cco.m_Connections.Length > 0 && cco.m_Connections[0].m_connectionDirection == EConnectionDirection.Origination));

                // For MAL, RUL and MSR, the media-device result above is refined by the booking
                // and the session flag. For other applications it is replaced by the AcceptFrom
                // rule below.
                if (this._app == CApplicationInfo.TWS_MAL.ShortName || this._app == CApplicationInfo.TWS_RUL.ShortName || this._app == CApplicationInfo.TWS_MSR.ShortName)
                {
                    bool isAcceptISAwithSession = CSessionDeviceIDCache.Instance.GetAcceptISForExternalAppWithSessionRoomId(this._currentSessionRoomId);

                    if (this._app == CApplicationInfo.TWS_RUL.ShortName || GetSettingsValueUSE1AUDIOCHANNELPOOL(this._domainGuid))
                    {
                        // "&&" binds tighter than "||". The call is rejected if the device is not
                        // booked, if the session does not accept it, if a set AcceptFrom differs
                        // from a non-blank caller, or if a non-blank second contact differs from
                        // AcceptFrom2.
                        processISA &= !IsDeviceBooked || !isAcceptISAwithSession || origContact != this.AcceptFrom && !string.IsNullOrWhiteSpace(this.AcceptFrom) && !string.IsNullOrWhiteSpace(origContact)
                            || origContact2 != this.AcceptFrom2 && !string.IsNullOrWhiteSpace(origContact2);

                        if (!processISA)
                        {
                            // An accept under this rule records RUL as the governing application
                            // and skips the MAL check below.
                            this._tmpApp = "TWS-RUL";
                        }
                    }

                    if (this._tmpApp != "TWS-RUL" && (this._app == CApplicationInfo.TWS_MAL.ShortName || GetSettingsValueUSE1AUDIOCHANNELPOOL(this._domainGuid)))
                    {
                        // With the script not allowed to start, a ringing connection that is
                        // already the current CCo's active connection is accepted outright.
                        if (!this._canStartScript && CGenericCCo.GetActiveConnection(cco) != null && CGenericCCo.GetActiveConnection(this.CurrentCco) != null &&
                            CGenericCCo.GetActiveConnection(cco).m_connectionId == CGenericCCo.GetActiveConnection(this.CurrentCco).m_connectionId)
                        {
                            processISA = false;
                        }
                        else
                        {
                            // The conditional has lower precedence than "||". When the script can
                            // start and the device is booked, processISA is ANDed with the session
                            // flag. When either is false, it is ANDed with true and stays
                            // unchanged.
                            processISA &= !this._canStartScript || !IsDeviceBooked ? true : isAcceptISAwithSession;
                        }

                        if (!processISA)
                        {
                            this._tmpApp = "TWS-MAL";
                        }
                    }
                }
                else if (!string.IsNullOrWhiteSpace(AcceptFrom) || !string.IsNullOrWhiteSpace(AcceptFrom2))
                {
                    // This is an assignment, not "&=", so the media-device result is discarded.
                    // The call is accepted only when both contacts exactly equal AcceptFrom and
                    // AcceptFrom2.
                    processISA = origContact != AcceptFrom || origContact2 != AcceptFrom2;
                }
                else
                {
                    // With no AcceptFrom filter set, any incoming call is accepted.
                    processISA = false;
                }

                if (this._app == CApplicationInfo.TWS_RUL.ShortName || this._app == CApplicationInfo.TWS_REC.ShortName || this._app == CApplicationInfo.TWS_PHP.ShortName
                    || this._app == CApplicationInfo.TWS_VIS.ShortName)
                {
                    // An unbooked device waits 2 s before answering or rejecting, which blocks the
                    // event thread for that time.
                    if (!IsDeviceBooked)
                    {
                        Thread.Sleep(2000);
                    }
                }

                if (processISA)
                {
                    string cause = string.Empty;
                    if (cco == null)
                    {
                        cause = "cco = null";
                    }
                    else if (cco.m_Connections == null || cco.m_Connections.Length <= 0)
                    {
                        cause = "no connection in cco";
                    }
                    else if (cco.m_Connections[0].m_connectionDirection == EConnectionDirection.Incoming)
                    {
                        cause = "direction incoming";
                    }
                    // The trace reads cco.m_ccoId, so it relies on cco not being null on this
                    // path.
                    TWS_Logger.ClTrace.WriteLine("RejectOfferingCall({0}, {1}) - cause: canStartScript = {2}, isdevicebooked = {3}, user = {4}, acceptFrom = {5}, acceptFrom2 = {6}, app = {7}, cause = {8}, confId = {9}", cco.m_ccoId, _deviceNumber, this._canStartScript, IsDeviceBooked, origContact, this._acceptFrom, this._acceptFrom2, _tmpApp, cause, this._currentConferenceId);
                    // In both cases the CCo becomes current before the monitor is asked to reject
                    // or accept, so waiters woken below see it.
                    this.CurrentCco = cco;
                    _genericMonitor.RejectOfferingCall(CGenericCCo.GetActiveConnectionId(cco), _deviceNumber);
                }
                else
                {
                    this.CurrentCco = cco;
                    _genericMonitor.AcceptOfferingCall(CGenericCCo.GetActiveConnectionId(cco), _deviceNumber);
                }

                if (cco != null && cco.m_Connections != null && cco.m_Connections.Length > 0)
                {
                    TWS_Logger.ClTrace.WriteLine("evtInternalCallEvent.SET(m_device = {0}) - cause: canStartScript = {1}, isdevicebooked = {2}, user = {3}, acceptFrom = {4}, acceptFrom2 = {5}, dir = {6}", _deviceNumber, this._canStartScript, IsDeviceBooked, origContact, this._acceptFrom, this._acceptFrom2, cco.m_Connections[0].m_connectionDirection);
                }
                else
                {                    
                    TWS_Logger.ClTrace.WriteLine("evtInternalCallEvent.SET(m_device = {0}) - cause: canStartScript = {1}, isdevicebooked = {2}, user = {3}, acceptFrom = {4}, acceptFrom2 = {5}", _deviceNumber, this._canStartScript, IsDeviceBooked, origContact, this._acceptFrom, this._acceptFrom2);
                }
                
                // Waiters on the internal call event and on any event are released after the
                // decision, whether the call was accepted or rejected.
                _evtInternalCallEvent.Set();
                _evtANYEvent.Set();

                // If no rule above named a governing application, the device's own application is
                // used.
                if (string.IsNullOrEmpty(this._tmpApp))
                {
                    TWS_Logger.CLogger.Info("_app=" + this._app);
                    this._tmpApp = this._app;
                }
            }

            return ret;
        }
        
        /// <summary>
        /// Makes the delivered CCo current, releases waiters, records device activity and may start
        /// the script for this call event.
        /// </summary>
        private void onDelivered(CGenericCCo cco)
        {
            this.CurrentCco = cco;

            TWS_Logger.ClTrace.WriteLine("evtInternalCallEvent.SET()");
            _evtInternalCallEvent.Set();
            _evtANYEvent.Set();

            SetLastDeviceAction(false);

            StartScriptOnCallEvent(cco);
        }

        /// <summary>
        /// Records when the call was established, makes the CCo current and releases waiters. It
        /// joins a pending conference first, then records activity and may start the script.
        /// </summary>
        private void onEstablished(CGenericCCo cco)
        {
            _lastEstablishedDate = DateTime.Now;
            this.CurrentCco = cco;

            TWS_Logger.ClTrace.WriteLine("evtInternalCallEvent.SET() - _addConfereeToConfAutomatically={0} - _currentConferenceId={1}", _addConfereeToConfAutomatically, _currentConferenceId);
            _evtInternalCallEvent.Set();
            _evtANYEvent.Set();

            // The flag is cleared before joining, so a later Established event does not join the
            // conference again.
            if(!string.IsNullOrEmpty(_currentConferenceId) && _addConfereeToConfAutomatically)
            {
                _addConfereeToConfAutomatically = false;
                JoinConferenceMedia(_currentConferenceId);
            }

            SetLastDeviceAction(false);

            StartScriptOnCallEvent(cco);
        }

        /// <summary>
        /// Same pattern as onDelivered, except that device activity is not recorded.
        /// </summary>
        private void onCleared(CGenericCCo cco)
        {
            this.CurrentCco = cco;

            TWS_Logger.ClTrace.WriteLine("evtInternalCallEvent.SET()");
            _evtInternalCallEvent.Set();
            _evtANYEvent.Set();

            StartScriptOnCallEvent(cco);
        }

        /// <summary>
        /// Same pattern as onCleared for a held CCo: make it current, release waiters and let the
        /// script react.
        /// </summary>
        private void onHeld(CGenericCCo cco) 
        {
            this.CurrentCco = cco;

            TWS_Logger.ClTrace.WriteLine("CMediaRoom->onHeld() - evtInternalCallEvent.SET()");
            _evtInternalCallEvent.Set();
            _evtANYEvent.Set();

            StartScriptOnCallEvent(cco);
        }

        /// <summary>
        /// Handles an Active or Originating CCo. It makes it current and releases waiters. A single
        /// Established connection is passed on to onEstablished. A single Disconnected or
        /// transferring connection stops recording and releases pending media waiters.
        /// </summary>
        private void onCCoActive(CGenericCCo cco) 
        {
            // With no current CCo, any CCo is adopted. Otherwise a CCo with a different id is
            // ignored.
            if (this.CurrentCco != null && this.CurrentCco.m_ccoId != cco.m_ccoId)
            {
                // Skip this event cause not for this cco
                return;
            }

            SetLastDeviceAction(false);

            this.CurrentCco = cco;

            TWS_Logger.ClTrace.WriteLine("CMediaRoom->onCCoActive() - evtInternalCallEvent.SET()");
            _evtInternalCallEvent.Set();
            _evtANYEvent.Set();

            // onEstablished sets the current CCo and the wait handles again, and it also handles
            // the pending conference join and the script start.
            if (cco.m_Connections.Length == 1 && cco.m_Connections[0].m_currentState == EConnectionState.Established) 
            {
                onEstablished(cco);
            }
                
            if (cco.m_Connections.Length == 1 && (cco.m_Connections[0].m_currentState == EConnectionState.Disconnected || cco.m_Connections[0].m_currentState == EConnectionState.InTransferProgress)) 
            {
                // Recording is stopped only on Disconnected, not during a transfer.
                if (cco.m_Connections[0].m_currentState == EConnectionState.Disconnected && cco.m_Connections.Length == 1 && _currentRecWork == EDeviceWorkType.RECORD)
                {
                    TWS_Logger.ClTrace.WriteLine("CMediaRoom->onCCoActive() - onCleared StopRecord because isRecording");
                    StopRecord();
                }
                
                if (_waitingDTMFEvt)
                {
                    // The pending media event is set to null before the waiter is released, so a
                    // thread woken this way finds no DTMF result.
                    _currentMediaEvt = null;
                    TWS_Logger.ClTrace.WriteLine("CMediaRoom->onCCoActive() - evtDTMFEvent.SET()");
                    _evtDTMFEvent.Set();
                }

                if (_waitingConferenceEvt)
                {
                    // Waiters for conference events are released with a null conference event.
                    _currentConferenceEvt = null;
                    TWS_Logger.ClTrace.WriteLine("CMediaRoom->onCCoActive() - evtConfEvent.SET()");
                    _evtConfEvent.Set();
                }

                if (_waitingVoiceEvt)
                {
                    // Voice waiters share _currentMediaEvt with DTMF waiters, and it is set to
                    // null before they are released.
                    _currentMediaEvt = null;
                    TWS_Logger.ClTrace.WriteLine("CMediaRoom->onCCoActive() - evtVoiceEvent.SET()");
                    _evtVoiceEvent.Set();
                }

                // The delegate is called only for a disconnected or transferring single
                // connection, after all the waiters have been released.
                if (_onMediaEventDelegate != null && cco != null)
                {
                    _onMediaEventDelegate(cco);
                }
            }
        }

        /// <summary>
        /// When the media room is Free, it sets the inactivity timeout and records activity for a
        /// booked device, or for a TWS-VIS device whose conference is empty. After waiting
        /// FreeBookingDeviceTimeOut, it removes the conference device if the conference is still
        /// empty.
        /// </summary>
        private void UnBookedMediaRoom()
        {
            TWS_Logger.ClTrace.WriteLine("MediaRoomState={0}", MediaRoomState);

            if(MediaRoomState == ECCoState.Free)
            {
                if (IsDeviceBooked || (_app == "TWS-VIS" && m_isTheCCoFreeAndConferenceLeaved && CConferenceSessionIdCache.Instance.IsAConferenceEmpty(_currentConferenceId)))
                {
                    TWS_Logger.ClTrace.WriteLine("SetLastDeviceAction");
                    _deviceInactivityTimeOut = FreeBookingDeviceTimeOut;
                    SetLastDeviceAction(true);                    
                }

                // The wait happens even when the device was not booked, and it blocks the calling
                // thread for the full timeout.
                Thread.Sleep(FreeBookingDeviceTimeOut);

                // The empty-conference check runs again after the wait, so a conferee who joins
                // during the wait keeps the conference device.
                if(m_isTheCCoFreeAndConferenceLeaved && CConferenceSessionIdCache.Instance.IsAConferenceEmpty(_currentConferenceId))
                {                                                                                               
                    TWS_Logger.ClTrace.WriteLine("remove conf device _currentSessionRoomId=" + _currentSessionRoomId + " and _conferenceId=" + _currentConferenceId);
                    // The flag and the conference id are reset only after the device is removed,
                    // so no later check matches this conference.
                    RemoveConferenceDevice(_currentSessionRoomId, _currentConferenceId);
                    m_isTheCCoFreeAndConferenceLeaved = false;
                    _currentConferenceId = string.Empty;
                }
            }
        }

        #endregion
    }
}
