using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TWS_Constants;
using Telvirex.TWS.GenericClass;
using TWS_Interfaces;
using TWS_Logger;

namespace Telvirex.TWS.MediaService
{
    public partial class CMediaRoom : MarshalByRefObject, IGenericMediaDeviceInterface
    {
        /// <summary>
        /// Looks up or creates the private conference id that the cache pairs with _domainGuid and
        /// _currentConferenceId, announces a party being added under that private id, then joins
        /// the media through JoinConferenceMedia. If the cache yields null or empty, nothing is
        /// raised and 0 is returned; any exception is logged and gives -1.
        /// </summary>
        public Int32 JoinPublicConferenceMedia()
        {
            Int32 err = 0;
            String conferenceIdPrivate = String.Empty;
            try
            {
                conferenceIdPrivate = CConferenceSessionIdCache.Instance.GetConferenceIdPrivateOrCreateNew(_domainGuid, _currentConferenceId);
                if (String.IsNullOrEmpty(conferenceIdPrivate) == false)                
                {
                    OnConferenceEvent(new CGenericMediaDeviceEvent(EGenericConferenceEvent.CONFERENCE_PARTY_ADDING, conferenceIdPrivate, true));                    
                    // The join is made with the public _currentConferenceId, so the created check
                    // and the cache registration inside JoinConferenceMedia run against that id,
                    // not the private id announced just above.
                    err = JoinConferenceMedia(_currentConferenceId);
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                return -1;
            }
            return err;
        }

        /// <summary>
        /// Joins the current call straight to the private conference tied to _currentConferenceId
        /// through _mediaControl; this method does not call JoinConference itself. Returns 0 on
        /// success, -1 if the media join fails or an exception is thrown, and -4 without media
        /// control; if the conference is still not marked created at the second check, 0 is
        /// returned and nothing is joined.
        /// </summary>
        public Int32 JoinPrivateConferenceMedia()
        {
            Int32 err = 0;
            String conferenceIdPrivate = String.Empty;
            try
            {
                conferenceIdPrivate = CConferenceSessionIdCache.Instance.GetConferenceIdPrivateOrCreateNew(_domainGuid, _currentConferenceId);
                ClTrace.WriteLine("device={0} - (conferenceIdPrivate={1})", _deviceNumber, conferenceIdPrivate);
                if (String.IsNullOrEmpty(conferenceIdPrivate) == false)                
                {
                    // CONFERENCE_CREATED is raised only when the cache does not yet mark the
                    // private conference as created; the check is repeated below, so the join goes
                    // ahead only if the conference is marked created by the time of that second
                    // check.
                    if (CConferenceSessionIdCache.Instance.IsSIPConferenceCreated(conferenceIdPrivate) == false)
                    {
                        OnConferenceEvent(new CGenericMediaDeviceEvent(EGenericConferenceEvent.CONFERENCE_CREATED, conferenceIdPrivate, true));
                    }
                    if (err == 0)
                    {
                        if (_mediaControl != null && CConferenceSessionIdCache.Instance.IsSIPConferenceCreated(conferenceIdPrivate))
                        {
                            // The media control gets the conference id the cache maps for it, plus
                            // the active connection id of CurrentCco; a negative return is the
                            // failure signal.
                            if (_mediaControl.JoinConferenceCall(CConferenceSessionIdCache.Instance.GetConferenceIdForMediaControl(conferenceIdPrivate), CGenericCCo.GetActiveConnectionId(CurrentCco)) < 0)
                            {
                                err = -1;
                            }
                            else
                            {
                                // On success two events follow: party-adding under the public id
                                // with flag false, then conferee-created under the private id with
                                // flag true.
                                OnConferenceEvent(new CGenericMediaDeviceEvent(EGenericConferenceEvent.CONFERENCE_PARTY_ADDING, _currentConferenceId, false));
                                OnConferenceEvent(new CGenericMediaDeviceEvent(EGenericConferenceEvent.CONFEREE_CREATED, conferenceIdPrivate, true));
                            }
                        }
                        else if (_mediaControl == null)
                        {
                            // -4 means no media control at all; when media control exists but the
                            // conference is still not marked created, err stays 0.
                            err = -4;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                return -1;
            }
            return err;
        }

        /// <summary>
        ///   * Connects a Call with a conference call specified with id.
        /// </summary>
        public Int32 JoinConferenceMedia(String conferenceId, Boolean isVideoCall)
        {
            // err keeps the first problem found; once it is non-zero, the cache registration and
            // media join are skipped, but CONFERENCE_CREATED can still be raised.
            Int32 err = 0;            
            try
            {
                ClTrace.WriteLine("device={0} - (confId={1})", _deviceNumber, conferenceId);                
                // A free current CCO means there is no audio call to connect yet, so the result is
                // NO_EXISTS_CALL and _addConfereeToConfAutomatically is set. Video joins skip this
                // check because they take their connection from _currentVideoCco instead.
                if (IsCurrentCCOFree && !isVideoCall)
                {
                    err = (Int32)EConferenceRegistrationError.NO_EXISTS_CALL;
                    _addConfereeToConfAutomatically = true;
                }
                if (CConferenceSessionIdCache.Instance.IsSIPConferenceCreated(conferenceId) == false)
                {
                    // Raised with the conference being joined, which the check uses too.
                    OnConferenceEvent(new CGenericMediaDeviceEvent(EGenericConferenceEvent.CONFERENCE_CREATED, conferenceId, false));
                }
                // Example: an audio join with a live call, media control present and the
                // conference marked created registers the room through JoinConference, then joins
                // the media. With no media control the result is -4, which replaces a
                // NO_EXISTS_CALL set above.
                if (err == 0 && _mediaControl != null && CConferenceSessionIdCache.Instance.IsSIPConferenceCreated(conferenceId))
                {
                    String conferenceCcoId = isVideoCall ? CGenericCCo.GetActiveConnectionId(_currentVideoCco) : CGenericCCo.GetActiveConnectionId(CurrentCco);
                    // Registers this room in the conference cache and may set
                    // _currentConferenceId. The media join below goes to the same conference.
                    err = JoinConference(conferenceId);
                    // A negative media join overwrites whatever JoinConference returned with -1;
                    // on success the JoinConference result is kept, so a CONF_ID_IS_NULL or -1
                    // from there still reaches the caller.
                    if (_mediaControl.JoinConferenceCall(CConferenceSessionIdCache.Instance.GetConferenceIdForMediaControl(conferenceId), conferenceCcoId) < 0)
                    {
                        err = -1;
                    }
                    else
                    {
                        OnConferenceEvent(new CGenericMediaDeviceEvent(EGenericConferenceEvent.CONFEREE_CREATED, conferenceId, false));
                    }
                }
                else if (_mediaControl == null)
                {
                    err = -4;
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                return -1;
            }
            ClTrace.WriteLine("device={0} - (confId={1}) - return {2}", _deviceNumber, conferenceId, Enum.GetName(typeof(EError), err));
            return err;
        }

        /// <summary>
        /// Audio-only form: the connection id comes from CurrentCco.
        /// </summary>
        public Int32 JoinConferenceMedia(String conferenceId)
        {
            return JoinConferenceMedia(conferenceId, false);
        }

        /// <summary>
        /// It adds the device to a conference managed by the specified conference id.
        /// </summary>
        public Int32 JoinConference(String conferenceId)
        {
            Int32 err = (Int32)EError.NO_ERROR;
            try
            {
                ClTrace.WriteLine("device={0} - (confId={1})", _deviceNumber, conferenceId);
                // An empty or null id returns CONF_ID_IS_NULL without touching any state; any
                // exception is logged and gives -1.
                if (String.IsNullOrEmpty(conferenceId) == false)                
                {
                    // Only an empty current id is filled, so joining conference A and then B
                    // leaves _currentConferenceId at A while the room is registered in both.
                    if (String.IsNullOrEmpty(_currentConferenceId))
                    {
                        _currentConferenceId = conferenceId;
                    }
                    // Registers _currentSessionRoomId under conferenceId in the cache; its EError
                    // result is not passed on, so JoinConference reports NO_ERROR for any
                    // non-empty id unless something throws.
                    AddConferenceDevice(_currentSessionRoomId, conferenceId);
                }
                else
                {
                    err = (Int32)EError.CONF_ID_IS_NULL;
                }
                return err;
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                return -1;
            }
        }

        /// <summary>
        /// Unlike JoinConference, this replaces _currentConferenceId unconditionally, with null or
        /// empty too, and LeaveConference later falls back to whatever is stored here.
        /// </summary>
        public Int32 SetConferenceId(String conferenceId)
        {
            Int32 err = 0;
            try
            {
                ClTrace.WriteLine("device={0} - (conf={1})", _deviceNumber, conferenceId);                
                _currentConferenceId = conferenceId;
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                return -1;
            }
            return err;
        }

        /// <summary>
        /// Looks up the conference id for a conferee code in the shared cache; an exception is
        /// logged and yields an empty string, so a failure looks the same as an empty result.
        /// </summary>
        public String GetConferenceId(Int32 confereeCode)
        {
            String result = "";
            try
            {
                result = CConferenceSessionIdCache.Instance.GetConferenceIdByConfereeCode(confereeCode);
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                return "";
            }
            return result;
        }

        //@return  Conference Id of registered call
        public String GetConferenceId()
        {
            // Returns the per-room field as it stands, which is whatever JoinConference or
            // SetConferenceId last stored, including null.
            String result = "";
            try
            {
                result = _currentConferenceId;
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                return "";
            }
            return result;
        }

        /// <summary>
        /// It removes the device from the conference
        /// in CConferenceSessionIdCache.
        /// </summary>        
        public Int32 LeaveConference(String conferenceId, Boolean clearConnection = true)
        {            
            // The method returns 0 unless an exception is thrown, in which case it returns -1.
            Int32 err = 0;
            try
            {
                ClTrace.WriteLine("device={0} - (conf={1})", _deviceNumber, conferenceId);
                // An empty or null argument means the current conference, so LeaveConference(null)
                // leaves _currentConferenceId.
                if (String.IsNullOrEmpty(conferenceId))
                {
                    conferenceId = this._currentConferenceId;
                }
                // The membership test, which needs _isInConference set, the room listed in the
                // cache for this conference and media control present, only clears
                // _isInConference; it makes no media-control call.
                if (_isInConference && CConferenceSessionIdCache.Instance.IsConfereeRoomIdIn(conferenceId, _currentSessionRoomId) && _mediaControl != null)
                {
                    _isInConference = false;
                    ClTrace.WriteLine("device={0} - (conf={1}, {2}) done and result = {3}", _deviceNumber, conferenceId, _currentSessionRoomId, Enum.GetName(typeof(EError), err));
                }
                else
                {
                    ClTrace.WriteLine("device={0} - no confId {1}, or device {2}", _deviceNumber, conferenceId, _currentSessionRoomId);
                }
                if (err == 0)
                {
                    if (clearConnection)
                    {
                        // Removal from the cache happens whenever clearConnection is true and no
                        // live video call remains, meaning _currentVideoCco is null or CLEARED,
                        // even if the membership test above failed. With clearConnection false, or
                        // with a video call still up, the room stays registered in the conference.
                        if ((_currentVideoCco == null || _currentVideoCco.m_ccoState == ECCoState.CLEARED))
                        {
                            ClTrace.WriteLine("remove conf device _currentSessionRoomId=" + _currentSessionRoomId + " and _conferenceId=" + conferenceId);                            
                            this.RemoveConferenceDevice(_currentSessionRoomId, conferenceId);
                        }
                    }
                }
                if (err != 0)
                {
                    if (IsCurrentCCOFree)
                    {
                        err = (Int32)EConferenceRegistrationError.NO_EXISTS_CALL;
                    }
                    else
                    {
                        err = (Int32)EError.CONNECTION_NOT_EXIST;
                    }
                }
                return err;
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                return -1;
            }
        }

        #region private methods
        /// <summary>
        /// Adds the session to the conference in the cache for _domainGuid; only when the cache
        /// reports 0 is one reserved media room released, so a rejected add leaves the reserved
        /// count unchanged.
        /// </summary>
        private EError AddConferenceDevice(String sessionId, String conferenceId)
        {
            EError result = CConferenceSessionIdCache.Instance.Add(_domainGuid, conferenceId, sessionId, false);
            if (result == 0)
            {
                CConferenceSessionIdCache.Instance.Decrease1ReservedMediaRooms(conferenceId);
            }
            return result;
        }

        /// <summary>
        /// Reverses the conferee entry made by AddConferenceDevice; it does not change the
        /// reserved-room count.
        /// </summary>
        private void RemoveConferenceDevice(String sessionId, String conferenceId)
        {
            CConferenceSessionIdCache.Instance.RemoveConfereeId(conferenceId, sessionId);
        }

        /// <summary>
        /// Drops the wait event for a conference under the shared lock. The event is removed
        /// without being set, so a thread already blocked in WaitOneForConferenceCreated keeps its
        /// own reference and is not released by this call; a later wait or signal for the same id
        /// creates a new event.
        /// </summary>
        public static void RemoveConferenceIdFromWaitEvents(String conferenceId)
        {
            Boolean lockToken = false;
            try
            {
                // Entering with a ref token lets the finally block release the monitor only if it
                // was actually taken.
                Monitor.Enter(conferenceAutoResetEvtList, ref lockToken);
                if (conferenceAutoResetEvtList != null && conferenceAutoResetEvtList.ContainsKey(conferenceId))
                {
                    conferenceAutoResetEvtList.Remove(conferenceId);
                }
            }
            finally
            {
                if (lockToken)
                {
                    Monitor.Exit(conferenceAutoResetEvtList);
                }
            }
        }

        /// <summary>
        /// Gets or creates the per-conference AutoResetEvent under the lock, then blocks for up to
        /// timeout milliseconds. The event starts unsignaled and is auto-reset, so a Set made
        /// before the wait is kept and used by the first waiter; signal and wait may therefore come
        /// in either order, but each Set releases only one waiter. Returns true if signalled and
        /// false on timeout.
        /// </summary>
        public static Boolean WaitOneForConferenceCreated(String conferenceId, Int32 timeout, Boolean exitContext)
        {
            Boolean lockToken = false;
            AutoResetEvent evtCreated = null;
            try
            {
                Monitor.Enter(conferenceAutoResetEvtList, ref lockToken);
                if (conferenceAutoResetEvtList == null)
                {
                    conferenceAutoResetEvtList = new Dictionary<string,AutoResetEvent>();
                }
                if (conferenceAutoResetEvtList.ContainsKey(conferenceId) == false)
                {
                    conferenceAutoResetEvtList.Add(conferenceId, new AutoResetEvent(false));
                }
                evtCreated = conferenceAutoResetEvtList[conferenceId];
            }
            finally
            {
                if (lockToken)
                {
                    Monitor.Exit(conferenceAutoResetEvtList);
                }
            }
            if (evtCreated != null)
            {
                ClTrace.WriteLine("(confId = {0} - waitOne({1}, {2})", conferenceId, timeout, exitContext);
                // The event is taken under the lock and waited on after the monitor is released,
                // so SetAutoResetEvtWaitForConferenceCreated can take the lock and signal while
                // this thread is blocked.
                return evtCreated.WaitOne(timeout, exitContext);
            }
            return false;            
        }

        /// <summary>
        /// Signals the conference's event, creating it first if nobody waits yet so the signal is
        /// stored for the next waiter. Setting an event that is already signalled adds nothing, so
        /// two Sets before one wait release only one waiter; the result is whatever Set returns.
        /// </summary>
        public static Boolean SetAutoResetEvtWaitForConferenceCreated(String conferenceId)
        {
            Boolean lockToken = false;
            try
            {
                Monitor.Enter(conferenceAutoResetEvtList, ref lockToken);
                if (conferenceAutoResetEvtList == null)
                {
                    conferenceAutoResetEvtList = new Dictionary<string,AutoResetEvent>();
                }
                if (conferenceAutoResetEvtList.ContainsKey(conferenceId) == false)
                {
                    conferenceAutoResetEvtList.Add(conferenceId, new AutoResetEvent(false));
                }
                if (conferenceAutoResetEvtList.ContainsKey(conferenceId))
                {
                    ClTrace.WriteLine("(confId = {0})", conferenceId);
                    return conferenceAutoResetEvtList[conferenceId].Set();
                }
                return false;
            }
            finally
            {
                if (lockToken)
                {
                    Monitor.Exit(conferenceAutoResetEvtList);
                }
            }
        }
        #endregion

        /// <summary>
        /// Blocks with no timeout until _evtInternalCallEvent is signalled and the first connection
        /// of CurrentCco is either in the wanted state, which gives a successful PROCEEDING event,
        /// or CLEARED, which gives a failed RELEASE event. Only connectionId 1 can end the loop
        /// with a result; an exception is traced and gives null.
        /// </summary>
        public CGenericMediaDeviceEvent waitForCallEvent(int connectionId, EConnectionState connectionState)
        {            
            CGenericMediaDeviceEvent result = null;            
            try
            {
                while (true)
                {
                    ClTrace.WriteLine("{0} - (state = {1}) - evtInternalCallEvent.WaitOne",
                           _deviceNumber, connectionState.ToString());
                    _evtInternalCallEvent.WaitOne();                    
                    // Looks at m_Connections[0] directly, not at the active connection used by the
                    // timed overload.
                    if (connectionId == 1 && CurrentCco != null && CurrentCco.m_Connections.Length >= 1)
                    {
                        
                        if (CurrentCco.m_Connections[0].m_currentState == connectionState)
                        {
                            result = new CGenericMediaDeviceEvent(true, EGenericMediaDeviceEventType.PROCEEDING, CurrentCco);
                            ClTrace.WriteLine("{0} - (state = {1}) - SUCCESS",
                                    _deviceNumber, connectionState.ToString());
                            break;
                        }
                        else if (CurrentCco.m_Connections[0].m_currentState == EConnectionState.CLEARED)
                        {
                            result = new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.RELEASE, CurrentCco);
                            result._eventType = EGenericMediaDeviceEventType.RELEASE;
                            ClTrace.WriteLine("{0} - (state = {1}) - NO SUCCESS - clearEvent",
                                    _deviceNumber, connectionState.ToString());
                            break;
                        }
                    }                    
                    // After a wake that did not match, the event is reset so the next WaitOne
                    // blocks until a new signal instead of returning at once.
                    _evtInternalCallEvent.Reset();
                }
                if (result != null)
                {
                    return result;
                }
                if (CurrentCco != null)
                {
                    return new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.PROCEEDING, string.Empty);
                }
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine("Exception {0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Collects call events for this device from _queueAnyEvt, keyed by _deviceGuid and the
        /// current session room id, until at least one is accepted for the wanted connection state
        /// or the timeout in milliseconds runs out. Accepted events come back as an array; on
        /// timeout it returns one failed PROCEEDING event for CurrentCco, and null if there is no
        /// current CCO or an exception occurs.
        /// </summary>
        public CGenericMediaDeviceEvent[] waitForCallEvent(int connectionId, EConnectionState connectionState, int timeout)
        {
            TimeSpan timeoutTimeSpan;
            DateTime start;
            DateTime current;
            DateTime endForTimeOut;
            CGenericMediaDeviceEvent[] gEvts = null;
            List<CGenericMediaDeviceEvent> evtResult = null;
            String methodId = _currentSessionRoomId;
            // Example: a timeout of 3000 sets the deadline 3 s after start; if a wake at 1.2 s
            // yields nothing accepted, the next pass waits at most the remaining 1.8 s.
            timeoutTimeSpan = new TimeSpan(0, 0, 0, 0, timeout);
            start = DateTime.Now;            
            endForTimeOut = start + timeoutTimeSpan;
            _queueAnyEvt.Register(_deviceGuid, methodId);
            Int32 count = _queueAnyEvt.Count(_deviceGuid, methodId);
            ClTrace.WriteLine("{0} - devGuid = {1} - methodId = {2} - count = {3}", _deviceNumber, _deviceGuid, methodId, count);
            // Registration comes before the count; a non-zero count sets the event so the first
            // pass reads the queue without waiting, and a zero count resets it so an earlier
            // signal does not wake the loop.
            if (count == 0)
            {
                _evtInternalCallEvent.Reset();
            }
            else
            {
                _evtInternalCallEvent.Set();
            }

            try
            {                
                while (true)
                {
                    current = DateTime.Now;
                    timeoutTimeSpan = endForTimeOut - current;
                    ClTrace.WriteLine("{0} - CMediaRoom->waitForCallEvent(state = {1}, delta = {2}) - evtInternalCallEvent.WaitOne - methodId = {3}", 
                            _deviceNumber, connectionState.ToString(), timeoutTimeSpan, methodId);
                    // A pass times out only when the deadline is past, or when the queue is empty
                    // and the remaining wait expires; a non-empty queue skips the wait entirely.
                    if (timeoutTimeSpan < TimeSpan.Zero || (_queueAnyEvt.Count(_deviceGuid, methodId) == 0 && _evtInternalCallEvent.WaitOne(timeoutTimeSpan, true) == false))
                    {
                        ClTrace.WriteLine("{0} - CMediaRoom->waitForCallEvent(state = {1}, timeout = {2}) - evtInternalCallEvent.WaitOne - TIMEOUT - methodId = {3}", 
                                _deviceNumber, connectionState.ToString(), timeout, methodId);
                        break;
                    }
                    else
                    {
                        ClTrace.WriteLine("{0} - CMediaRoom->waitForCallEvent(state = {1}) - after WaitOne() evtInternalCallEvent was set - methodId = {2}", 
                                _deviceNumber, connectionState.ToString(), methodId);
                    }

                    // Only connectionId 1 reads the queue; for any other value the queued events
                    // stay in place and the loop runs until the deadline.
                    if (connectionId == 1)
                    {
                        // The count is read once under the lock and exactly that many events are
                        // dequeued as one batch; events counted later are handled on the next
                        // pass.
                        lock (_queueAnyEvt)
                        {
                            gEvts = null;
                            var queueCounter = _queueAnyEvt.Count(_deviceGuid, methodId);
                            if (queueCounter > 0)
                            {
                                gEvts = new CGenericMediaDeviceEvent[queueCounter];
                                ClTrace.WriteLine("{0} - CMediaRoom->waitForCallEvent(QueueCallEvt count = {1}) - methodId = {2}", _deviceNumber, queueCounter, methodId);
                                for (int i = 0; i < queueCounter; i++)
                                {
                                    gEvts[i] = _queueAnyEvt.DeQueueEvents(_deviceGuid, methodId);
                                }
                                if (gEvts.Length > 0 && gEvts[0] != null 
                                    && gEvts[0]._cco != null && gEvts[0]._cco.m_Connections.Length > 0)
                                {
                                    ClTrace.WriteLine("{0} - CMediaRoom->waitForCallEvent(QueueCallEvt) - gCCos[0]: state = {1}, conn.state = {2} - methodId = {3}",
                                        _deviceNumber, gEvts[0]._cco.m_ccoState, gEvts[0]._cco.m_Connections[0].m_currentState, methodId);
                                }
                                if (gEvts.Length > 1 && gEvts[1] != null 
                                    && gEvts[1]._cco != null && gEvts[1]._cco.m_Connections.Length > 0)
                                {
                                    ClTrace.WriteLine("{0} - CMediaRoom->waitForCallEvent(QueueCallEvt) - gCCos[1]: state = {1}, conn.state = {2} - methodId = {3}",
                                        _deviceNumber, gEvts[1]._cco.m_ccoState, gEvts[1]._cco.m_Connections[0].m_currentState, methodId);
                                }
                            }
                        }
                        // Every dequeued event has left the queue; those not added to evtResult
                        // below are discarded, including every event whose type is not PROCEEDING.
                        for (int i = 0; gEvts != null && i < gEvts.Length; i++)
                        {
                            // A PROCEEDING event with a CCO is accepted when its active connection
                            // exists and is in the wanted state, or exists while the wanted state
                            // is EARLY, which accepts any connection state, even CLEARED.
                            if (gEvts[i] != null && gEvts[i]._eventType == EGenericMediaDeviceEventType.PROCEEDING
                                && gEvts[i]._cco != null && gEvts[i]._cco.m_Connections != null)
                            {
                                CGenericConnection conn = CGenericCCo.GetActiveConnection(gEvts[i]._cco);
                                if (conn != null && (conn.m_currentState == connectionState || connectionState == EConnectionState.EARLY))
                                {
                                    if (evtResult == null)
                                    {
                                        evtResult = new List<CGenericMediaDeviceEvent>();
                                    }
                                    evtResult.Add(gEvts[i]);
                                    ClTrace.WriteLine("{0} - CMediaRoom->waitForCallEvent(state = {1}, timeout = {2}) - SUCCESS - methodId = {3}", 
                                            _deviceNumber, connectionState.ToString(), timeout, methodId);
                                }
                                else if (gEvts[i]._cco.m_ccoState == ECCoState.CLEARED
                                    || ((conn != null && (conn.m_currentState == EConnectionState.CLEARED
                                    || conn.m_currentState == EConnectionState.RELEASED 
                                    || conn.m_currentState == EConnectionState.UNKNOWN))
                                    || connectionState == EConnectionState.UNKNOWN))
                                {
                                    if (evtResult == null)
                                    {
                                        evtResult = new List<CGenericMediaDeviceEvent>();
                                    }
                                    // Ended calls (CCO CLEARED, or a connection that is CLEARED,
                                    // RELEASED or UNKNOWN) and any event while waiting for UNKNOWN
                                    // are also returned. When waiting for CLEARED, RELEASED,
                                    // UNKNOWN or EARLY the event is kept unchanged; for any other
                                    // wanted state it becomes a failed RELEASE. Example: waiting
                                    // for CLEARED, an event whose CCO is CLEARED but whose
                                    // connection is RELEASED comes back unchanged.
                                    switch (connectionState)
                                    {
                                        case EConnectionState.CLEARED:
                                        case EConnectionState.RELEASED:
                                        case EConnectionState.UNKNOWN:
                                        case EConnectionState.EARLY:
                                            break;
                                        default:
                                            gEvts[i]._success = false;
                                            gEvts[i]._eventType = EGenericMediaDeviceEventType.RELEASE;
                                            break;
                                    }
                                    evtResult.Add(gEvts[i]);
                                    ClTrace.WriteLine("{0} - CMediaRoom->waitForCallEvent(state = {1}, timeout = {2}) - NO SUCCESS clearevent - methodId = {3}", 
                                            _deviceNumber, connectionState.ToString(), timeout, methodId);
                                }
                                else
                                {
                                    // Events with a CCO that fit neither group, for example a
                                    // connection still in some other live state, are traced and
                                    // dropped.
                                    ClTrace.WriteLine("{0} - CMediaRoom->waitForCallEvent() - gEvts[i]._cco != null but... - methodId = {1}", _deviceNumber, methodId);
                                }
                            }
                            else if (gEvts[i] != null && gEvts[i]._eventType == EGenericMediaDeviceEventType.PROCEEDING)
                            {
                                ClTrace.WriteLine("{0} - CMediaRoom->waitForCallEvent() - gEvts[i]._cco = null - methodId = {1}", _deviceNumber, methodId);
                                // A PROCEEDING event without a CCO, or with null m_Connections,
                                // has no state to test, so it counts only when waiting for EARLY
                                // or UNKNOWN.
                                if (connectionState == EConnectionState.EARLY 
                                    || connectionState == EConnectionState.UNKNOWN)
                                {
                                    if (evtResult == null)
                                    {
                                        evtResult = new List<CGenericMediaDeviceEvent>();
                                    }
                                    evtResult.Add(gEvts[i]);
                                    ClTrace.WriteLine("{0} - CMediaRoom->waitForCallEvent(state = {1}, timeout = {2}) - SUCCESS - methodId = {3}", 
                                            _deviceNumber, connectionState.ToString(), timeout, methodId);
                                }
                            }
                        }
                        if (evtResult == null || evtResult.Count == 0)
                        {
                            // With nothing accepted and the current CCO free, the call is treated
                            // as gone: a failed RELEASE for CurrentCco is added when nothing was
                            // dequeued or any dequeued event is PROCEEDING or RELEASE. With a busy
                            // CCO the loop simply waits again.
                            if (IsCurrentCCOFree)
                            {//in this case evts = null for time-out context
                                if (gEvts == null || gEvts.Any(e => e._eventType == EGenericMediaDeviceEventType.PROCEEDING || e._eventType == EGenericMediaDeviceEventType.RELEASE))
                                {
                                    if (evtResult == null)
                                    {
                                        evtResult = new List<CGenericMediaDeviceEvent>();
                                    }
                                    evtResult.Add(new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.RELEASE, CurrentCco));
                                    ClTrace.WriteLine("{0} - CMediaRoom->waitForCallEvent(state = {1}, timeout = {2}) - NO SUCCESS clearevent - methodId = {3}", 
                                            _deviceNumber, connectionState.ToString(), timeout, methodId);
                                }
                            }
                        }
                        // Any accepted or added event ends the wait, and the whole batch of
                        // accepted events is returned, not just the first.
                        if (evtResult != null && evtResult.Count > 0)
                        {
                            break;
                        }
                    }
                    // The event is reset only once the queue is empty. If events remain, or arrive
                    // while another waiter resets the event, the next pass reads them without
                    // waiting.
                    if (_queueAnyEvt.Count(_deviceGuid, methodId) == 0)
                    {
                        _evtInternalCallEvent.Reset();
                    }
                }
                // evtResult is created only when an event is added to it, so a non-null list here
                // means events were accepted; reaching the fallback below means the deadline
                // passed.
                if (evtResult != null)
                {
                    return evtResult.ToArray();
                }
                if (CurrentCco != null)
                {
                    // The timeout result is a single event built with false, PROCEEDING and
                    // CurrentCco, so the caller still gets the call object along with the failure.
                    return new CGenericMediaDeviceEvent[] { new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.PROCEEDING, CurrentCco) };
                }
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine("Exception CMediaRoom->waitForCallEvent(): {0} - methodId = {1}", ex.Message, methodId);
            }            
            return null;
        }
    }
}
