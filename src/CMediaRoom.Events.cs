/*
 * Handles the event side of a media room: it releases an idle booking, passes device events on to
 * the shared event queue and to the client event providers, and builds "free" CCos when media
 * ends. BookingDeviceTimeoutThread compares the time since the last action with the inactivity
 * timeout, then clears the session cache entry, the booking fields and the conference membership,
 * and stops the booking timer. The Queue* methods pass events to _queueAnyEvt under _deviceGuid,
 * mostly only while IsDeviceBooked is true. SendEventThread and SendConferenceServicesCrashEvent
 * pick the monitor-user provider or the conference provider from _app. SendFakeCCoFree builds CCos
 * and sends each one on its own thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Telvirex.TWS.GenericClass;

using System.Collections;


namespace Telvirex.TWS.MediaService
{
    /// <summary>
    /// This class represents an abstraction layer of a Media device ..
    /// </summary>
    public partial class CMediaRoom : MarshalByRefObject, IGenericMediaDeviceInterface
    {
        /// <summary>
        /// CMediaRoom.BookingDeviceTimeoutThread
        /// </summary>
        public void BookingDeviceTimeoutThread(object timeout)
        {
            // Any exception in the release sequence is caught and only its message is traced, so a
            // failure part way through can leave some fields cleared and others not.
            try
            {
                TWS_Logger.ClTrace.WriteLine("({0})", _deviceNumber);
                // Time since the last recorded action, in milliseconds when compared below. For
                // example, a last action 45 s ago with _deviceInactivityTimeOut = 30000 gives
                // 45000 > 30000, so the device is released if MediaRoomState is also free.
                TimeSpan diff = DateTime.Now - _lastDeviceActionDate;
                if (diff.TotalMilliseconds > _deviceInactivityTimeOut && MediaRoomState == TWS_Constants.ECCoState.CCOSTATE_FREE)
                {
                    TWS_Logger.ClTrace.WriteLine("({0}) - MediaRoomCCoState={3}, IsDeviceBooked = {4}; duration passed = {1} - inactivityTimeout = {2}ms",
                        _deviceNumber, diff.TotalMilliseconds.ToString(), _deviceInactivityTimeOut.ToString(), MediaRoomState, IsDeviceBooked);

                    // Locking the cache singleton keeps the lookup and the removal of the session
                    // key together as one step for any other code that locks the same instance.
                    lock (CSessionDeviceIDCache.Instance)
                    {
                        // The cache is searched by session room id. A null or empty key, or a key
                        // that is no longer present, means there is nothing to remove.
                        string key = CSessionDeviceIDCache.Instance.GetKeyWithSessionRoomId(_currentSessionRoomId);
                        if (!string.IsNullOrEmpty(key) && CSessionDeviceIDCache.Instance.ContainsKey(key))
                        {
                            CSessionDeviceIDCache.Instance.Remove(key);
                        }
                    }
                    // While the call CCo is still not free, only the active connection is cleared.
                    // The booking fields stay set and the booking timer is not changed in this
                    // branch.
                    if (CCoState != TWS_Constants.ECCoState.CCOSTATE_FREE)
                    {
                        ClearConnectionActive();
                    }
                    else
                    {
                        // These copies are taken before the fields are reset, because the
                        // conference cleanup below still needs the old conference and session room
                        // ids.
                        string conferenceId = _currentConferenceId;
                        string sessionRoomId = _currentSessionRoomId;

                        IsDeviceBooked = false;
                        _sessionId = string.Empty;
                        _currentSessionRoomId = string.Empty;
                        _monitorEventUserGuid = string.Empty;
                        _currentActiveCallID = string.Empty;
                        TWS_Logger.ClTrace.WriteLine("All state set to empty");
                        // This tests the field, which still holds the old conference id at this
                        // point. It is cleared inside the block, and the copy made above is used
                        // from here on.
                        if (!string.IsNullOrEmpty(_currentConferenceId))
                        {
                            _currentConferenceId = string.Empty;
                            // The last-device check, the removal and the possible drop all run
                            // under the _mediaControl lock, so other code that locks it sees them
                            // as one step.
                            lock (_mediaControl)
                            {
                                // This is asked before RemoveConferenceDevice, so it sees the
                                // conference cache as it was while this device still belonged to
                                // it. A true result makes the conference be dropped after the
                                // removal.
                                bool isLastDevice = CConferenceSessionIdCache.Instance.IsTheLastConferenceDevice(conferenceId, sessionRoomId);
                                TWS_Logger.ClTrace.WriteLine("remove conf device _currentSessionRoomId=" + sessionRoomId +
                                    " and _conferenceId=" + conferenceId);
                                RemoveConferenceDevice(sessionRoomId, conferenceId);
                                if (isLastDevice)
                                {
                                    _mediaControl.DropConference(conferenceId);
                                }
                            }
                        }

                        // Setting both the due time and the period to infinite stops further
                        // timeout callbacks once the device has been released.
                        _timerBookingDevice.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}", ex.Message);
            }
        }
                
        /// <summary>
        /// CMediaRoom.GetCurrentCco.. Return the current CCO...
        /// </summary>
        /// <returns>The current CGenericCCO</returns>
        public CGenericCCo GetCurrentCco()
        {
            // Returns the CurrentCco property as it stands. The caller gets that same object, so
            // changes it makes are shared.
            return CurrentCco;
        }

        /// <summary>
        /// CMediaRoom.StartMediaDevice.. start a MediaDevice...
        /// </summary>
        public virtual void StartMediaDevice()
        {
            // The base class only traces the device number. Subclasses can override this virtual
            // method to do the real start.
            TWS_Logger.ClTrace.WriteLine("CMediaRoom()->StartMediaDevice({0})", _deviceNumber);
        }

        /// <summary>
        /// CMediaRoom.QueueCallEvents... Enqueue a call event to all queue stored in the dictionnary...
        /// </summary>
        /// <param name="cco"> The received ccos...
        /// <returns></returns>
        private void QueueCallEvents(CGenericCCo cco)
        {
            // The same CCo reference is added to every registered queue, so each private key has
            // its own sequence of events. If no key is registered, the event is not kept anywhere.
            foreach (Queue<CGenericCCo> queueCCos in dicQueueCCoEvtsList.Values)
            {
                queueCCos.Enqueue(cco);
            }
        }

        /// <summary>
        /// CMediaRoom.DeQueueCallEvents... DeQueue a call event from a queue bys the provided key
        /// </summary>
        /// <param name="key"> The key to select the queue..
        /// <returns></returns>
        private CGenericCCo DeQueueCallEvents(int key)
        {
            // Returns null when the key is unknown or its queue holds nothing, so a null result
            // does not tell these two cases apart.
            CGenericCCo cco = null;
            if (dicQueueCCoEvtsList.ContainsKey(key) && dicQueueCCoEvtsList[key].Count > 0)
            {
                // Once a queue runs empty, its key is removed. After that, the same key finds
                // nothing and the method returns null, as it does for a queue still empty.
                cco = dicQueueCCoEvtsList[key].Dequeue();
                if (dicQueueCCoEvtsList[key].Count == 0)
                {
                    dicQueueCCoEvtsList.Remove(key);
                }
            }
            return cco;
        }

        /// <summary>
        /// CMediaRoom.GetPrivateKey... create a new private defined key
        /// </summary>
        /// <returns>the key to handle events of a specific queue..</returns>
        private int GetPrivateKey()
        {
            // The search starts at the current count and goes up to the first free integer. For
            // example, with keys {0,1,3} the count is 3, 3 is taken, so 4 is returned.
            int key = dicQueueCCoEvtsList.Count;
            while (dicQueueCCoEvtsList.ContainsKey(key))
            {
                key++;
            }
            // Registering an empty queue makes QueueCallEvents feed this key from now on, until
            // DeQueueCallEvents drains the queue and removes the key.
            dicQueueCCoEvtsList.Add(key, new Queue<CGenericCCo>());
            return key;
        }

        /// <summary>
        /// CMediaRoom.QueueCallEvent... QUEUE a call event from a queue bys the provided key
        /// </summary>
        /// <param name="mediaEvt"> The CGenericMediaDeviceEvennt...
        /// <returns></returns>
        private void QueueCallEvent(CGenericMediaDeviceEvent mediaEvt)
        {
            // Call events are passed on only while the device is booked. Otherwise they are traced
            // and dropped.
            if (IsDeviceBooked)
            {
                lock (_queueAnyEvt)
                {
                    CGenericCCo cco;
                    // An event with no CCo attached is ignored without a trace message.
                    if (mediaEvt != null && mediaEvt._cco != null)
                    {
                        cco = mediaEvt._cco;
                        if (cco != null && _queueAnyEvt != null)
                        {
                            if (cco != null)
                            {
                                // The trace format grows with the number of connections, and the
                                // placeholders for connections start at {3}. For example, two
                                // connections give a parameter array of 5 and add {3} and {4} for
                                // their states.
                                string format = "({0}) CCo: m_ccoState = {1} - nbre de conn = {2}";
                                object[] parameters = new object[cco.m_Connections.Length + 3];
                                parameters[0] = _deviceNumber;
                                parameters[1] = cco.m_ccoState;
                                parameters[2] = cco.m_Connections.Length;
                                for (int i = 0; i < cco.m_Connections.Length; i++)
                                {
                                    format += " - conn[" + i + "].state = {" + (i + 3) + "}";
                                    parameters[i + 3] = cco.m_Connections[i].m_currentState.ToString();
                                }
                                TWS_Logger.ClTrace.WriteLine(format, parameters);
                            }
                            else
                            {
                                TWS_Logger.ClTrace.WriteLine("({0}) CCo = null", _deviceNumber);
                            }

                            // Events are enqueued under this device's guid, so a reader of the
                            // shared queue can tell which device they came from.
                            _queueAnyEvt.EnQueueEvents(_deviceGuid, mediaEvt);
                            TWS_Logger.ClTrace.WriteLine("({0}) Queued in devId={1}", _deviceNumber, _deviceGuid);                        
                        }
                        else
                        {
                            TWS_Logger.ClTrace.WriteLine("({0}) cco == null OU queueAnyEvt == null", _deviceNumber);
                        }
                    }
                }
            }
            else
            {
                TWS_Logger.ClTrace.WriteLine("({0}) isdeviceBooked = false", _deviceNumber);
            }
        }

         /// <summary>
        /// CMediaRoom.QueueDTMFEvent.. Queue a DTMF event...
        /// </summary>
        /// <param name="mediaEvt"> the media device event
        /// <returns></returns>        
        private void QueueDTMFEvent(CGenericMediaDeviceEvent mediaEvt)
        {
            // DTMF events pass the same booking check as call events, and they are enqueued under
            // the _queueAnyEvt lock.
            if (IsDeviceBooked)
            {
                lock (_queueAnyEvt)
                {
                    if (mediaEvt != null && _queueAnyEvt != null)
                    {
                        TWS_Logger.ClTrace.WriteLine("({0}) type = {2} dtmfEvt = {1}", _deviceNumber, mediaEvt._dtmfEvent, mediaEvt._eventType.ToString());
                        _queueAnyEvt.EnQueueEvents(_deviceGuid, mediaEvt);
                    }
                    else
                    {
                        TWS_Logger.ClTrace.WriteLine("({0}) mediaEvt == null OU queueAnyEvt == null", _deviceNumber);
                    }
                }
            }
            else
            {
                TWS_Logger.ClTrace.WriteLine("({0}) isdeviceBooked = false", _deviceNumber);
            }
        }

        /// <summary>
        /// CMediaRoom.QueueConferenceEvent.. Queue Conference management events...
        /// </summary>
        /// <param name="mediaEvt"> the media device event
        /// <returns></returns>
        private void QueueConferenceEvent(CGenericMediaDeviceEvent mediaEvt)
        {
            // Conference events follow the same rule: they are kept only while booked, and a null
            // event is traced and dropped.
            if (IsDeviceBooked)
            {
                lock (_queueAnyEvt)
                {
                    if (mediaEvt != null && _queueAnyEvt != null)
                    {
                        TWS_Logger.ClTrace.WriteLine("({0}) type = {2} confEvent = {1}", _deviceNumber, mediaEvt._confEvent.ToString(), mediaEvt._eventType.ToString());
                        _queueAnyEvt.EnQueueEvents(_deviceGuid, mediaEvt);
                    }
                    else
                    {
                        TWS_Logger.ClTrace.WriteLine("({0}) mediaEvt == null OU queueAnyEvt == null", _deviceNumber);
                    }
                }
            }
            else
            {
                TWS_Logger.ClTrace.WriteLine("({0}) isdeviceBooked = false", _deviceNumber);
            }
        }

        /// <summary>
        /// CMediaRoom.QueueVoiceEvent.. Queue Voice PLAY management events...
        /// </summary>
        /// <param name="mediaEvt"> the media device event
        /// <returns></returns>
        private void QueueVoiceEvent(CGenericMediaDeviceEvent mediaEvt)
        {
            // Voice play events follow the same rule: they are kept only while booked, and a null
            // event is traced and dropped.
            if (IsDeviceBooked)
            {
                lock (_queueAnyEvt)
                {
                    if (mediaEvt != null && _queueAnyEvt != null)
                    {
                        TWS_Logger.ClTrace.WriteLine("({0}) type = {2} voiceEvt = {1}", _deviceNumber, mediaEvt._voiceEvent.ToString(), mediaEvt._eventType.ToString());
                        _queueAnyEvt.EnQueueEvents(_deviceGuid, mediaEvt);
                    }
                    else
                    {
                        TWS_Logger.ClTrace.WriteLine("({0}) mediaEvt == null OU queueAnyEvt == null", _deviceNumber);
                    }
                }
            }
            else
            {
                TWS_Logger.ClTrace.WriteLine("({0}) isdeviceBooked = false", _deviceNumber);
            }
        }

        /// <summary>
        /// CMediaRoom.QueueANYEvent.. Queue a single event event...
        /// </summary>
        /// <param name="mediaEvt"> the media device event
        /// <returns></returns>
        private void QueueANYEvent(CGenericMediaDeviceEvent mediaEvt)
        {
            // Unlike the array overload, this one enqueues directly, with no booking check, no
            // null check and no lock.
            _queueAnyEvt.EnQueueEvents(_deviceGuid, mediaEvt);
        }

        /// <summary>
        /// CMediaRoom.QueueANYEvent.. Queue a multiple events...
        /// </summary>
        /// <param name="mediaEvts"> the media device events
        /// <returns></returns>
        private void QueueANYEvent(CGenericMediaDeviceEvent[] mediaEvts)
        {
            // The array overload gives a batch the same booking check and lock as the single-type
            // methods.
            if (IsDeviceBooked)
            {
                lock (_queueAnyEvt)
                {
                    if (mediaEvts != null && _queueAnyEvt != null)
                    {
                        // Events are enqueued one at a time in array order, all while holding the
                        // lock, so the whole batch goes in without other events between its items.
                        foreach (CGenericMediaDeviceEvent mediaEvt in mediaEvts)
                        {
                            TWS_Logger.ClTrace.WriteLine("({0}) - is Enqueueing a {1}",_deviceNumber, mediaEvt._eventType.ToString());
                            _queueAnyEvt.EnQueueEvents(_deviceGuid, mediaEvt);
                        }
                    }
                    else
                    {
                        TWS_Logger.ClTrace.WriteLine("({0}) mediaEvts == null OU queueAnyEvt == null", _deviceNumber);
                    }
                }
            }
            else
            {
                TWS_Logger.ClTrace.WriteLine("({0}) isdeviceBooked = false", _deviceNumber);
            }
        }

        /// <summary>
        /// CMediaRoom.SendEventThread.. Thread used to send asynchronous events to send event of CTI (device callback)
        /// </summary>
        private void SendEventThread(object parameters)
        {
            // The thread parameter is a tuple of (session key or room id, conference id, CCos,
            // media events). SendFakeCCoFree, for example, passes a null CCo array and a single
            // conference event.
            Tuple<string, string, CGenericCCo[], CGenericMediaDeviceEvent[]> tupParameters = parameters as Tuple<string, string, CGenericCCo[], CGenericMediaDeviceEvent[]>;
            string sessionRoomId = tupParameters.Item1;
            string conferenceId = tupParameters.Item2;
            CGenericCCo[] cco = tupParameters.Item3;
            CGenericMediaDeviceEvent[] mediaEvt = tupParameters.Item4;
            // The event is sent if either path applies. The monitor path needs a generic provider,
            // a monitor user, authorization of the CCos and a booking. The TWS-VIS path needs a
            // conference provider and a conference id. For example, a TWS-VIS room that is not
            // booked, with conferenceId "X", still sends through the second clause.
            if (!(_genericEvtProvider == null || string.IsNullOrEmpty(MonitorEventUserGuid) || !_verificationForPHPList.Authorized(cco) || !IsDeviceBooked)
                || (_app == "TWS-VIS" && (_genericConfEvtProvider != null) && !string.IsNullOrEmpty(conferenceId)))
            {
                CGenericMediaDeviceEvent mediaDevEvent = null;
                CGenericEvent cmediaEvt = null;
                // The first media event is used when there is one. Otherwise the first CCo is
                // wrapped in a media-device CCo event.
                if (mediaEvt != null && mediaEvt.Length > 0 && mediaEvt[0] != null)
                {
                    mediaDevEvent = mediaEvt[0];
                }
                else
                {
                    mediaDevEvent = new CGenericMediaDeviceEvent(true, TWS_Constants.EGenericMediaDeviceEventType.GENMEDIADEVICEEVENT_MEDIADEVICECCOEVENT, cco[0]);
                }

                // The event is addressed to the monitor user for other applications, and to the
                // conference id for TWS-VIS. If neither condition holds, cmediaEvt stays null and
                // nothing is sent.
                if (!string.IsNullOrEmpty(MonitorEventUserGuid) && _app != "TWS-VIS")
                {
                    cmediaEvt = new CGenericEvent(TWS_Constants.EEventType.EVENTTYPE_MEDIADEVICE, MonitorEventUserGuid, string.Empty, sessionRoomId, mediaDevEvent);
                }
                else if (_app == "TWS-VIS" && !string.IsNullOrEmpty(conferenceId))
                {
                    cmediaEvt = new CGenericEvent(TWS_Constants.EEventType.EVENTTYPE_MEDIADEVICE, string.Empty, conferenceId.ToString(), sessionRoomId, mediaDevEvent);
                }
                // This block only traces. The amount of detail depends on whether the first CCo
                // has two connections, one connection, or none.
                if (cco != null && cco.Length > 0 && cco[0] != null)
                {
                    if (cco[0].m_Connections != null && cco[0].m_Connections.Length > 1
                        && cco[0].m_Connections[0] != null && cco[0].m_Connections[1] != null)
                    {
                        TWS_Logger.ClTrace.WriteLine("({0}) - ccoId={1} - ccoState={2} - 0:connId={3} - 0:connState={4} - 0:callLogid={5} - 1:connId={6} - 1:connState={7} - 1:callLogid={8} ",
                            _deviceNumber, cco[0].m_ccoId, cco[0].m_ccoState, cco[0].m_Connections[0].m_connectionId, cco[0].m_Connections[0].m_currentState, cco[0].m_Connections[0].m_callLogId,
                            cco[0].m_Connections[1].m_connectionId, cco[0].m_Connections[1].m_currentState, cco[0].m_Connections[1].m_callLogId);                        
                    }
                    else if (cco[0].m_Connections != null && cco[0].m_Connections.Length > 0 && cco[0].m_Connections[0] != null)
                    {
                        TWS_Logger.ClTrace.WriteLine("({0}) - ccoId={1} - ccoState={2} - 0:connId={3} - 0:connState={4} - 0:callLogid={5} ",
                            _deviceNumber, cco[0].m_ccoId, cco[0].m_ccoState, cco[0].m_Connections[0].m_connectionId, cco[0].m_Connections[0].m_currentState, cco[0].m_Connections[0].m_callLogId
                            );
                    }
                    else
                    {
                        TWS_Logger.ClTrace.WriteLine("({0}) - ccoId={1} - ccoState={2}", _deviceNumber, cco[0].m_ccoId, cco[0].m_ccoState);
                    }
                }
                TWS_Logger.ClTrace.WriteLine("({0}) - send CMediaServerCallEvt", _deviceNumber);
                // The provider is chosen by the same conditions used to build the event, so the
                // event only goes out when cmediaEvt was built. The "send" trace above is written
                // even when nothing is sent.
                if (!string.IsNullOrEmpty(MonitorEventUserGuid) && _app != "TWS-VIS" && cmediaEvt != null)
                {
                    _genericEvtProvider.sendGenericEvent(cmediaEvt, false);
                }
                else if (_app == "TWS-VIS" && !string.IsNullOrEmpty(conferenceId) && cmediaEvt != null)
                {
                    _genericConfEvtProvider.sendGenericEvent(cmediaEvt, false);
                }
            }
            else
            {
                TWS_Logger.ClTrace.WriteLine("({0}) - evt not send because no evtProvider or double delivered", _deviceNumber);
            }
        }

        /// <summary>
        /// CMediaRoom.SendConferenceServicesCrashEvent.. Send event to the applications that the conference services crashes.
        /// </summary>
        public bool SendConferenceServicesCrashEvent()
        {
            // The result is true only after a send call returns, so it stays false when nothing is
            // sent or the send throws.
            bool raised = false;
            try
            {
                // Unlike SendEventThread, this check does not need a booking, CCo authorization or
                // a conference id. A provider is enough, plus a monitor user outside TWS-VIS.
                if (!(_genericEvtProvider == null || string.IsNullOrEmpty(MonitorEventUserGuid)) || (_app == "TWS-VIS" && _genericConfEvtProvider != null))
                {
                    CGenericServerEvent ccoServerEvent = null;
                    CGenericEvent cmediaEvt = null;
                    // The crash notice is a server event with the two fixed strings shown, and it
                    // carries no session room or conference addressing.
                    ccoServerEvent = new CGenericServerEvent("CONFERENCESERVICESRESET", "CRASH");

                    // Other applications address the event to the monitor user, while TWS-VIS
                    // sends it with every id empty.
                    if (!string.IsNullOrEmpty(MonitorEventUserGuid) && _app != "TWS-VIS")
                    {
                        cmediaEvt = new CGenericEvent(TWS_Constants.EEventType.EVENTTYPE_MEDIADEVICE, MonitorEventUserGuid, string.Empty, string.Empty, ccoServerEvent);
                    }
                    else if (_app == "TWS-VIS")
                    {
                        cmediaEvt = new CGenericEvent(TWS_Constants.EEventType.EVENTTYPE_MEDIADEVICE, string.Empty, string.Empty, string.Empty, ccoServerEvent);
                    }
                    TWS_Logger.ClTrace.WriteLine("({0}) - send SERVEREvent crash", _deviceNumber);
                    // The provider here is chosen by whether a monitor user is set, not by _app.
                    // So a TWS-VIS room that has a monitor user goes through _genericEvtProvider.
                    if (!string.IsNullOrEmpty(MonitorEventUserGuid) && cmediaEvt != null)
                    {
                        _genericEvtProvider.sendGenericEvent(cmediaEvt, false);
                        raised = true;
                    }
                    else if (_app == "TWS-VIS" && cmediaEvt != null)
                    {
                        _genericConfEvtProvider.sendGenericEvent(cmediaEvt, false);
                        raised = true;
                    }
                }
                else
                {
                    TWS_Logger.ClTrace.WriteLine("({0}) - evt not send because no evtProvider", _deviceNumber);
                }
            }
            catch (Exception ex)
            {                
                // The full exception is logged and the method returns the current value of raised,
                // without rethrowing.
                TWS_Logger.CLogger.Error(ex);
            }

            return raised;
        }

        /// <summary>
        /// CMediaRoom.SendFakeCCoFree.. Sends fake CCO with the state and connection state free
        /// </summary>
        public void SendFakeCCoFree()
        {
            // The state is traced before and after, so the log shows how the three states looked
            // around the all-media release.
            TWS_Logger.ClTrace.WriteLine("before isAudioStateFree = {0} - VideoState = {1} - MediaState = {2}",
                        IsCurrentCCOFree.ToString(), VideoCCoState.ToString(), MediaRoomState.ToString());
            // MEDIATYPE_ALL meets the media type condition of both the video block and the audio
            // block of the overload, and sends video events by default.
            SendFakeCCoFree(TWS_Constants.EMediaType.MEDIATYPE_ALL);

            TWS_Logger.ClTrace.WriteLine("after isAudioStateFree = {0} - VideoState = {1} - MediaState = {2}",
                IsCurrentCCOFree.ToString(), VideoCCoState.ToString(), MediaRoomState.ToString());
        }

        /// <summary>
        /// CMediaRoom.SendFakeCCoFree.. Sends fake CCO 
        /// </summary>
        public void SendFakeCCoFree(TWS_Constants.EMediaType type, bool sendVideoEvents=true)
        {
            TWS_Logger.ClTrace.WriteLine(_deviceNumber+" - mediatype="+type.ToString()+"before isAudioStateFree = {0} - VideoState = {1} - MediaState = {2}",
                        IsCurrentCCOFree.ToString(), VideoCCoState.ToString(), MediaRoomState.ToString());
            try
            {
                // A video release needs both the room state and the video CCo state to be
                // non-free. Otherwise the video block is skipped whatever the type.
                if (MediaRoomState != TWS_Constants.ECCoState.CCOSTATE_FREE && VideoCCoState != TWS_Constants.ECCoState.CCOSTATE_FREE)
                {
                    if (type == TWS_Constants.EMediaType.MEDIATYPE_ALL || type == TWS_Constants.EMediaType.MEDIATYPE_VIDEO)
                    {
                        // The new CCo keeps the id of the current video CCo but says free and
                        // inbound. It has a single free video connection whose id comes from the
                        // active connection of the current video CCo.
                        CGenericCCo cco = new CGenericCCo();

                        cco.m_ccoId = _currentVideoCco.m_ccoId;
                        cco.m_ccoState = TWS_Constants.ECCoState.CCOSTATE_FREE;
                        cco.m_ccoType = TWS_Constants.ECCoType.CCOTYPE_INBOUND;

                        cco.m_Connections = new CGenericConnection[1];
                        cco.m_Connections[0] = new CGenericConnection(_domainGuid, _userGuid,
                            CGenericCCo.GetActiveConnectionId(_currentVideoCco));
                        cco.m_Connections[0].m_currentState = TWS_Constants.EConnectionState.CONNECTION_FREE;
                        cco.m_Connections[0].m_mediaType = TWS_Constants.EMediaType.MEDIATYPE_VIDEO;
                        // Users and the device number are copied from the first connection of the
                        // current video CCo only when that connection exists. Otherwise they keep
                        // their constructor values.
                        if (_currentVideoCco.m_Connections != null && _currentVideoCco.m_Connections.Length > 0 &&
                            _currentVideoCco.m_Connections[0] != null)
                        {
                            cco.m_Connections[0].m_Users = _currentVideoCco.m_Connections[0].m_Users;
                            cco.m_Connections[0].m_deviceNumber = _currentVideoCco.m_Connections[0].m_deviceNumber;
                        }

                        CGenericCCo[] ccos = {cco};
                        CGenericEvent cevent = new CGenericEvent(TWS_Constants.EEventType.EVENTTYPE_DEVICE, "", "", "", ccos);
                        // OnDeviceEvent runs on a new thread, so this method does not wait for the
                        // event to be handled. Events started on separate threads have no
                        // guaranteed order.
                        Thread cevtThread = new System.Threading.Thread(OnDeviceEvent);
                        cevtThread.Start(cevent);

                        if (sendVideoEvents)
                        {

                            CGenericMediaDeviceEvent[] mediaEvt = null;

                            string conferenceId = _currentConferenceId;
                            // The session cache key found for the current room is passed as the
                            // tuple's first item, which SendEventThread uses as the session room
                            // id.
                            string key = CSessionDeviceIDCache.Instance.GetKeyWithSessionRoomId(_currentSessionRoomId);

                            // A single conference cancel event for the current conference is sent
                            // with null CCos. SendEventThread then uses this event itself, because
                            // it is the first non-null entry.
                            mediaEvt = new CGenericMediaDeviceEvent[1];
                            mediaEvt[0] = new CGenericMediaDeviceEvent(TWS_Constants.EGenericConferenceEvent.GENCONFEVENT_MEDIADEVICECONFCANCELLC,
                                    conferenceId, false);
                            Thread thread = new Thread(new ParameterizedThreadStart(SendEventThread));
                            thread.Start(new Tuple<string, string, CGenericCCo[], CGenericMediaDeviceEvent[]>(key, conferenceId, null, mediaEvt));
                        }
                    }
                }

                // The audio block is independent of the video block, so MEDIATYPE_ALL can send
                // both. Fax is handled with audio. A VIDEO type, for example, skips this block.
                if (MediaRoomState != TWS_Constants.ECCoState.CCOSTATE_FREE && !IsCurrentCCOFree && (type == TWS_Constants.EMediaType.MEDIATYPE_ALL ||
                    type == TWS_Constants.EMediaType.MEDIATYPE_AUDIO|| type == TWS_Constants.EMediaType.MEDIATYPE_FAX))
                {
                    // The audio CCo is built like the video one, from CurrentCco. It does not set
                    // a media type on its connection.
                    CGenericCCo cco = new CGenericCCo();

                    cco.m_ccoId = CurrentCco.m_ccoId;
                    cco.m_ccoState = TWS_Constants.ECCoState.CCOSTATE_FREE;
                    cco.m_ccoType = TWS_Constants.ECCoType.CCOTYPE_INBOUND;

                    cco.m_Connections = new CGenericConnection[1];
                    cco.m_Connections[0] = new CGenericConnection(_domainGuid, _userGuid,
                        CGenericCCo.GetActiveConnectionId(CurrentCco));
                    cco.m_Connections[0].m_currentState = TWS_Constants.EConnectionState.CONNECTION_FREE;
                    if (CurrentCco.m_Connections != null && CurrentCco.m_Connections.Length > 0 &&
                        CurrentCco.m_Connections[0] != null)
                    {
                        cco.m_Connections[0].m_Users = CurrentCco.m_Connections[0].m_Users;
                        cco.m_Connections[0].m_deviceNumber = CurrentCco.m_Connections[0].m_deviceNumber;
                    }

                    CGenericCCo[] ccos = { cco };
                    CGenericEvent cevent = new CGenericEvent(TWS_Constants.EEventType.EVENTTYPE_DEVICE, "", "", "", ccos);
                    Thread cevtThread = new System.Threading.Thread(OnDeviceEvent);
                    cevtThread.Start(cevent);
                }
            }
            catch(Exception ex)
            {
                // Any exception is logged and the method returns normally. Threads already started
                // keep running.
                TWS_Logger.CLogger.Error(ex);
            }
        }
    }
}
