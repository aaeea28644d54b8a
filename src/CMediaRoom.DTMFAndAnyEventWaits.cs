/*
 * Blocking waits for a media room: conference events, DTMF digits, and any event. Each wait
 * registers a subscriber key in the shared event queue and primes its wait handle from that key's
 * count, so events queued before the call still wake it. It then waits against a fixed deadline
 * and drains that key's events while holding a lock on the queue. The three-argument any-event
 * wait starts helper threads that run the call, DTMF and voice waits and post their results back
 * through the any-event handle. When nothing usable arrives, a free or clearing current CCo
 * produces a CLEAR_EVENT result, and a timeout yields a placeholder event while a current CCo
 * exists, otherwise null.
 */
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Telvirex.TWS.MediaService
{


    public partial class CMediaRoom : MarshalByRefObject, IGenericMediaDeviceInterface
    {
        #region variables pour log
        /// <summary>
        /// Static, so one value is shared by every room in the process; both start at -1.
        /// </summary>
        private static int _waitonstartplayerr = -1;
        private static int _waitafterstartplayerr = -1;
        #endregion

        #region Métier
        /// <summary>
        /// Static and built at type load, so it is never null and all rooms share the same
        /// dictionary of CCo queues keyed by Int32.
        /// </summary>
        private static Dictionary<Int32, Queue<CGenericCCo>> dicQueueCCoEvtsList = new Dictionary<Int32, Queue<CGenericCCo>>();
        /// <summary>
        /// Helper threads started by the three-argument WaitForANYEvent. They are kept per room so
        /// a later call can test IsAlive before starting another helper of the same kind.
        /// </summary>
        private Thread _callEvtThread;
        private Thread _dtmfEvtThread;
        private Thread _voiceEvtThread;
        #endregion

        /// <summary>
        /// Waits until the queue delivers a DATA event for confEvt, or the current CCo is found
        /// cleared, or the timeout in milliseconds passes. The result is the list of matching
        /// conference events, a single CLEAR_EVENT wrapper, a FREE placeholder on timeout, or null.
        /// methodId is the subscriber key the caller supplies, so all reads of _queueAnyEvt here
        /// use the pair of _deviceGuid and methodId.
        /// </summary>
        public CGenericMediaConferenceEvent[] WaitForConferenceEventInternal(int connectionId, EGenericConferenceEvent confEvt, int timeout, string methodId)
        {
            EventQueue<CGenericMediaDeviceEvent> queueLock = null;
            CGenericMediaDeviceEvent[] listAllConfEvt = null;
            List<CGenericMediaConferenceEvent> confEvents = null;

            // Registration must come before the count below. The count and every later dequeue
            // look up this same device/methodId key.
            _queueAnyEvt.Register(this._deviceGuid, methodId);
            // Stays true for the whole wait and is cleared only on the normal exit path after the
            // loop.
            _waitingConferenceEvt = true;
            // Pre-setting the handle when events are already queued lets the first pass run
            // without blocking. Resetting it when the queue is empty drops any stale signal left
            // by an earlier wait.
            if (_queueAnyEvt.Count(_deviceGuid, methodId) == 0)
            {
                _evtConfEvent.Reset();
            }
            else
            {
                _evtConfEvent.Set();
            }

            // The timeout is taken as milliseconds. dtEnd is fixed once here, so wakes that
            // produce nothing never extend the total wait.
            TimeSpan delta = new TimeSpan(0, 0, 0, 0, timeout);
            DateTime now = DateTime.Now;
            DateTime dtEnd = now + delta;
            try
            {
                while (true)
                {
                    now = DateTime.Now;
                    delta = dtEnd - now;
                    TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForConferenceEventInternal(vaction = {1}, delta = {2}) - evtConfEvent.WaitOne - methodId = {3}", _deviceNumber, confEvt.ToString(), delta, methodId);
                    // delta is the time left before the fixed deadline, not the full timeout. For
                    // example, with timeout 5000 ms and a first wake after 1200 ms, the next wait
                    // is about 3800 ms. Once the deadline has passed, delta is negative and the
                    // loop ends as on a timeout. Events already queued for this subscriber are read
                    // without waiting, so a reset by another waiter cannot hold them back.
                    if (delta < TimeSpan.Zero || (_queueAnyEvt.Count(_deviceGuid, methodId) == 0 && !_evtConfEvent.WaitOne(delta, true)))
                    {
                        TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForConferenceEventInternal(vaction = {1}, timeout = {2}) - evtConfEvent.WaitOne - TIMEOUT - methodId = {3}", _deviceNumber, confEvt.ToString(), timeout, methodId);
                        break;
                    }
                    else
                    {
                        TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForConferenceEventInternal(vaction = {1}) - after WaitOne() evtConfEvent was set - methodId = {2}", _deviceNumber, confEvt.ToString(), methodId);
                        // Only connectionId 1 dequeues and inspects events. For any other value
                        // the only exit is the timeout branch above, so the call returns at the
                        // deadline with the FREE placeholder or null.
                        if (connectionId == 1)
                        {
                            bool gotLock = false;
                            Int32 i, k;
                            try
                            {
                                // queueLock captures the object that was locked, so Exit releases
                                // exactly that object. gotLock ensures Exit runs only if Enter
                                // actually took the lock.
                                Monitor.Enter(queueLock = _queueAnyEvt, ref gotLock);
                                listAllConfEvt = null;
                                // Counting and dequeuing happen under the same lock, so no other
                                // thread can take events in between. The loop therefore reads
                                // exactly k entries.
                                k = _queueAnyEvt.Count(_deviceGuid, methodId);
                                if (k > 0)
                                {
                                    listAllConfEvt = new TWS.GenericClass.CGenericMediaDeviceEvent[k];
                                    TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForConferenceEventInternal(QueueConferenceEvt count = {1}) - methodId = {2}", _deviceNumber, k, methodId);
                                    for (i = 0; i < k; i++)
                                    {
                                        listAllConfEvt[i] = _queueAnyEvt.DeQueueEvents(_deviceGuid, methodId);
                                    }
                                }
                            }
                            finally
                            {
                                if (gotLock)
                                {
                                    Monitor.Exit(queueLock);
                                }
                            }

                            int cco;
                            if (listAllConfEvt != null && listAllConfEvt.Length > 0)
                            {
                                // Scans the drained batch in order and stops at the first usable
                                // entry. Entries after it were already dequeued and are not
                                // returned.
                                for (cco = 0; cco < listAllConfEvt.Length; cco++)
                                {
                                    // An entry matches when it is a DATA event whose _confEvent
                                    // equals confEvt. When confEvt is LOSS, OK, OK_BUSY,
                                    // OK_NOANSWER and OK_UNAVAILABLE also match. For example,
                                    // waiting for LOSS and receiving OK_NOANSWER is a match.
                                    if (listAllConfEvt[cco] != null && (listAllConfEvt[cco]._eventType == EGenericMediaDeviceEventType.DATA) && (listAllConfEvt[cco]._confEvent == confEvt ||
                                        (confEvt == EGenericConferenceEvent.LOSS && (listAllConfEvt[cco]._confEvent == EGenericConferenceEvent.OK ||
                                        listAllConfEvt[cco]._confEvent == EGenericConferenceEvent.OK_BUSY ||
                                        listAllConfEvt[cco]._confEvent == EGenericConferenceEvent.OK_NOANSWER ||
                                        listAllConfEvt[cco]._confEvent == EGenericConferenceEvent.OK_UNAVAILABLE))))
                                    {
                                        if (confEvents == null) confEvents = new List<CGenericMediaConferenceEvent>();
                                        // The room's session id, conference id and membership flag
                                        // are read now, at match time, and packed with the raw
                                        // device event.
                                        confEvents.Add(new CGenericMediaConferenceEvent(listAllConfEvt[cco], _currentSessionRoomId, GetConferenceId(), IsInConference));
                                        TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForConferenceEventInternal(confEvt = {1}, timeout = {2}) - SUCCESS - methodId = {3}", _deviceNumber, confEvt.ToString(), timeout, methodId);
                                        break;
                                    }
                                    else if (CurrentCco != null && CurrentCco.m_Connections != null && CurrentCco.m_Connections.Length >= 1)
                                    {
                                        // For a non-matching entry, the CCo itself is checked. If
                                        // it is FREE, or its active connection is CLEAR, ON_CLEAR
                                        // or FREE, the wait ends with a CLEAR_EVENT that wraps
                                        // CurrentCco. This stops a caller from waiting out the
                                        // timeout on a call that is already gone.
                                        if (CurrentCco.m_ccoState == ECCoState.FREE || (CurrentCco.m_Connections.Length > 0 &&
                                            CGenericCCo.GetActiveConnection(CurrentCco) != null &&
                                            (CGenericCCo.GetActiveConnection(CurrentCco).m_currentState == EConnectionState.CLEAR ||
                                            CGenericCCo.GetActiveConnection(CurrentCco).m_currentState == EConnectionState.ON_CLEAR ||
                                            CGenericCCo.GetActiveConnection(CurrentCco).m_currentState == EConnectionState.FREE)))
                                        {
                                            if (confEvents == null) confEvents = new List<CGenericMediaConferenceEvent>();
                                            confEvents.Add(new CGenericMediaConferenceEvent(new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.CLEAR_EVENT, CurrentCco), _currentSessionRoomId, GetConferenceId(), IsInConference));
                                            TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForConferenceEventInternal(confEvt = {1}, timeout = {2}) - NO SUCCESS clearevent - methodId = {3}", _deviceNumber, confEvt.ToString(), timeout, methodId);
                                            break;
                                        }
                                    }

                                    // Reached only for entries that neither matched nor triggered
                                    // the clear check. They are logged and discarded.
                                    if (listAllConfEvt[cco] != null)
                                        TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForConferenceEventInternal() - conference event rejected = {1} - methodId = {2}", _deviceNumber, listAllConfEvt[cco]._confEvent.ToString(), methodId);
                                }
                            }

                            // When the batch was empty or held nothing usable, a free current CCo
                            // still ends the wait with a CLEAR_EVENT.
                            if (confEvents == null || confEvents.Count == 0)
                            {
                                if (IsCurrentCCOFree)
                                {
                                    if (confEvents == null) confEvents = new List<CGenericMediaConferenceEvent>();
                                    confEvents.Add(new CGenericMediaConferenceEvent(new CGenericMediaDeviceEvent(false,  EGenericMediaDeviceEventType.CLEAR_EVENT, CurrentCco), _currentSessionRoomId, GetConferenceId(), IsInConference));
                                    TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForConferenceEventInternal(confEvt = {1}, timeout = {2}) - NO SUCCESS clearevent - methodId = {3}", _deviceNumber, confEvt.ToString(), timeout, methodId);
                                }
                            }

                            // Anything collected, a match or a CLEAR_EVENT, ends the loop.
                            // Otherwise the loop waits again for the remaining time.
                            if (confEvents != null && confEvents.Count > 0)
                                break;
                        }

                        // The handle is reset only when nothing is pending for this key. An event
                        // queued right after this check is still seen, because the loop head reads
                        // the count before it blocks.
                        if (_queueAnyEvt.Count(_deviceGuid, methodId) == 0)
                        {
                            _evtConfEvent.Reset();
                        }
                    }
                }

                _waitingConferenceEvt = false;

                // A non-null list always holds at least one entry, because it is created only
                // together with an Add.
                if (confEvents != null)
                    return confEvents.ToArray();
                // On timeout with a current CCo, the caller gets a FREE conference event built
                // from the current conference id and _confereeInPrivateConference, rather than
                // null.
                if (CurrentCco != null)
                    return new CGenericMediaConferenceEvent[] { new CGenericMediaConferenceEvent(new CGenericMediaDeviceEvent(EGenericConferenceEvent.FREE, GetConferenceId(), _confereeInPrivateConference), _currentSessionRoomId, GetConferenceId(), IsInConference) };
                return null;
            }
            catch (Exception ec)
            {
                // Exceptions are logged and reported as null, the same value as a timeout without
                // a current CCo.
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->WaitForConferenceEventInternal(): {0} - methodId = {1}", ec.Message, methodId);
            }
            return null;
        }

        /// <summary>
        /// Collects DTMF digits from the queue until the rule given by term is met, the call
        /// clears, or timeout milliseconds pass. A positive term asks for exactly that many digits.
        /// -1 or -3 waits for "#", -2 or -4 waits for "*", and 0 takes the first digit event. The
        /// returned array holds the first DTMF event, with later digits appended to its _dtmfEvent,
        /// or a CLEAR_EVENT.
        /// </summary>
        public CGenericMediaDeviceEvent[] WaitForDTMFEvent(int term, int timeout)
        {
            CGenericMediaDeviceEvent[] listAllDTMFEvt = null;
            List<CGenericMediaDeviceEvent> dtmfEvents = null;
            // The first five characters of a new GUID give each call its own subscriber key. That
            // key is unregistered on every return path below.
            string methodId = Guid.NewGuid().ToString().Substring(0, 5);

            _queueAnyEvt.Register(this._deviceGuid, methodId);
            _waitingDTMFEvt = true;
            // When _stopPlayByRecvDTMF is set, the handle is signalled even with an empty queue.
            // This forces one immediate pass that can end the wait only through the
            // IsCurrentCCOFree check; after that the handle is reset and the loop blocks normally.
            if (!_stopPlayByRecvDTMF && _queueAnyEvt.Count(_deviceGuid, methodId) == 0)
            {
                _evtDTMFEvent.Reset();
            }
            else
            {
                _evtDTMFEvent.Set();
            }

            TimeSpan delta = new TimeSpan(0, 0, 0, 0, timeout);
            DateTime now = DateTime.Now;
            DateTime dtEnd = now + delta;
            // True right after the first digit event becomes the list entry. This keeps that
            // event's own digits from being appended to itself.
            bool initDTMF = true;
            try
            {
                while (true)
                {
                    now = DateTime.Now;
                    delta = dtEnd - now;
                    TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForDTMFEvent(term = {1}, delta = {2}) - evtDTMFEvent.WaitOne - methodId = {3}", _deviceNumber, term.ToString(), delta, methodId);
                    if (delta < TimeSpan.Zero || (_queueAnyEvt.Count(_deviceGuid, methodId) == 0 && !_evtDTMFEvent.WaitOne(delta, true)))
                    {
                        // On timeout, DTMF collection is stopped before leaving, and whatever
                        // digits were gathered so far are still returned.
                        StopDTMFAsync();
                        TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForDTMFEvent(term = {1}, timeout = {2}) - evtDTMFEvent.WaitOne - TIMEOUT and StopDTMFAsync - methodId = {3}", _deviceNumber, term.ToString(), timeout, methodId);
                        break;
                    }
                    else
                    {
                        TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForDTMFEvent(term = {1}) - after WaitOne() evtDTMFEvent was set - methodId = {2}", _deviceNumber, term.ToString(), methodId);
                        // Same count-then-dequeue under one lock as the conference wait, so the k
                        // entries read are exactly the ones counted.
                        lock (_queueAnyEvt)
                        {
                            int i, k;

                            listAllDTMFEvt = null;
                            k = _queueAnyEvt.Count(_deviceGuid, methodId);
                            if (k > 0)
                            {
                                listAllDTMFEvt = new TWS.GenericClass.CGenericMediaDeviceEvent[k];
                                TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForDTMFEvent(QueueDTMFEvt count = {1}) - methodId = {2}", _deviceNumber, k, methodId);
                                for (i = 0; i < k; i++)
                                {
                                    listAllDTMFEvt[i] = _queueAnyEvt.DeQueueEvents(_deviceGuid, methodId);
                                }
                            }
                        }

                        int dtmf;
                        for (dtmf = 0; listAllDTMFEvt != null && dtmf < listAllDTMFEvt.Length; dtmf++)
                        {
                            // Only successful events of type DTMF contribute digits. Any other
                            // entry goes to the CCo clear check further down.
                            if (listAllDTMFEvt[dtmf] != null && listAllDTMFEvt[dtmf]._success && listAllDTMFEvt[dtmf]._eventType == EGenericMediaDeviceEventType.DTMF)
                            {
                                // The first kept DTMF event object becomes the result itself.
                                // Later events only add digits to its _dtmfEvent string, so the
                                // returned event is a dequeued object changed in place.
                                if (dtmfEvents == null)
                                {
                                    dtmfEvents = new List<CGenericMediaDeviceEvent>();
                                    dtmfEvents.Add(listAllDTMFEvt[dtmf]);
                                    initDTMF = true;
                                }
                                if (term > 0)
                                {
                                    // traitement notamment pour les annonces 
                                    if (dtmfEvents != null && dtmfEvents.Count > 0 && dtmfEvents[0]._dtmfEvent.Length < term && !initDTMF)
                                    {
                                        // This appends the digits of the event being read to the
                                        // first event, for every event after that first one and
                                        // while fewer than term digits are held.
                                        dtmfEvents[0]._dtmfEvent += listAllDTMFEvt[dtmf]._dtmfEvent;
                                    }
                                    // Cleared after the first event, so each later DTMF event in
                                    // this or a later batch is appended.
                                    initDTMF = false;

                                    // Worked example with term 3 and one digit per event: "1"
                                    // starts the list, "2" makes "12", and "3" makes "123", whose
                                    // length equals 3. Collection stops, and the break leaves only
                                    // this for loop; the Length >= term test after it then ends
                                    // the outer wait.
                                    if (dtmfEvents != null && dtmfEvents.Count > 0 && dtmfEvents[0]._dtmfEvent.Length == term)
                                    {
                                        StopDTMFAsync();
                                        TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForDTMFEvent(term = {1}, timeout = {2}) - SUCCESS DTMF.Length reached - DTMF = {3} - methodId = {4}", _deviceNumber, term.ToString(), timeout, dtmfEvents[0]._dtmfEvent, methodId);
                                        break;
                                    }
                                    else
                                    {
                                        // continue d ecouter pour <> term sauf cas #, * traite ci-après
                                        continue;
                                    }                                    
                                }
                                else if (term < 0)
                                {
                                    if (term == -1 || term == -3)
                                    {
                                        // traitement notamment pour les annonces 
                                        if (dtmfEvents != null && dtmfEvents.Count > 0 && dtmfEvents[0]._dtmfEvent.Length < term && !initDTMF)
                                        {
                                            dtmfEvents[0]._dtmfEvent += listAllDTMFEvt[dtmf]._dtmfEvent;
                                            initDTMF = false;
                                        }
                                    }

                                    // The terminator must be the whole digit string of the held
                                    // event. With term -1, an event carrying "#" ends the wait,
                                    // while one carrying "1#" is discarded like any other key.
                                    if (dtmfEvents != null && dtmfEvents.Count > 0 && (((term == -1 || term == -3) && dtmfEvents[0]._dtmfEvent == "#") || ((term == -2 || term == -4) && dtmfEvents[0]._dtmfEvent == "*")))
                                    {
                                        StopDTMFAsync();
                                        TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForDTMFEvent(term = {1}, timeout = {2}) - SUCCESS DTMF # or * received - methodId = {3}", _deviceNumber, term.ToString(), timeout, methodId);
                                        break;
                                    }
                                    else
                                    {
                                        // continue d ecouter pour <> term sauf cas #, * traite ci-après
                                        // Any other key is not kept, so the wait goes on until the
                                        // terminator key.
                                        dtmfEvents = null;
                                        continue;
                                    }
                                }
                            }
                            else if (CurrentCco != null && CurrentCco.m_Connections.Length >= 1)
                            {
                                // Reached for null, failed or non-DTMF entries. A FREE CCo, or an
                                // active connection in CLEAR, ON_CLEAR or FREE, appends a
                                // CLEAR_EVENT and stops the scan, even after digits were
                                // collected.
                                if (CurrentCco.m_ccoState == ECCoState.FREE || (CurrentCco.m_Connections.Length > 0 &&
                                    CGenericCCo.GetActiveConnection(CurrentCco) != null && 
                                    (CGenericCCo.GetActiveConnection(CurrentCco).m_currentState == EConnectionState.CLEAR ||
                                    CGenericCCo.GetActiveConnection(CurrentCco).m_currentState == EConnectionState.ON_CLEAR ||
                                    CGenericCCo.GetActiveConnection(CurrentCco).m_currentState == EConnectionState.FREE)))
                                {
                                    if (dtmfEvents == null) dtmfEvents = new List<CGenericMediaDeviceEvent>();
                                    dtmfEvents.Add(new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.CLEAR_EVENT, CurrentCco));
                                    TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForDTMFEvent(term = {1}, timeout = {2}) - NO SUCCESS clearevent - methodId = {3}", _deviceNumber, term.ToString(), timeout, methodId);
                                    break;
                                }
                            }
                        }

                        // An empty or unusable batch still ends the wait when the current CCo is
                        // free.
                        if (dtmfEvents == null || dtmfEvents.Count == 0)
                        {
                            if (IsCurrentCCOFree)
                            {
                                if (dtmfEvents == null) dtmfEvents = new List<CGenericMediaDeviceEvent>();
                                dtmfEvents.Add(new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.CLEAR_EVENT, CurrentCco));
                                TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForDTMFEvent(term = {1}, timeout = {2}) - NO SUCCESS clearevent - methodId = {3}", _deviceNumber, term.ToString(), timeout, methodId);
                            }
                        }

                        if (dtmfEvents != null && dtmfEvents.Count > 0)
                        {
                            // Marks that digits are already held. Events in the next batch then
                            // append instead of being treated as the first.
                            if (dtmfEvents[0]._dtmfEvent.Length > 0)
                            {
                                initDTMF = false;
                            }

                            // With term 0, Length >= term is true for any string, so any collected
                            // event ends the loop here; with a negative term only the terminator
                            // key is kept, and it ends the loop. With a positive term, the loop
                            // ends once the digit count reaches term. A CLEAR_EVENT as the last
                            // entry always ends it.
                            if (dtmfEvents != null && dtmfEvents.Count > 0 && (dtmfEvents[dtmfEvents.Count - 1]._eventType == EGenericMediaDeviceEventType.CLEAR_EVENT || dtmfEvents[0]._dtmfEvent.Length >= term))
                            {
                                break;
                            }
                        }

                        if (_queueAnyEvt.Count(_deviceGuid, methodId) == 0)
                        {
                            _evtDTMFEvent.Reset();
                        }
                    }
                }

                // Worked example with term 3 where one event carries "12345": its length never
                // equals 3, so the loop ends through the Length >= term test. The digits are
                // returned here with _success set to false. A timeout with "12" held is also
                // marked failed.
                if (dtmfEvents != null && term > 0)
                {
                    // traitement notamment pour les annonces 
                    if (dtmfEvents != null && dtmfEvents.Count > 0 && dtmfEvents[0]._dtmfEvent.Length != (term))
                    {
                        TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForDTMFEvent(term = {1}, timeout = {2}) - NO SUCCESS - DTMF.Length not reached - methodId = {3}", _deviceNumber, term.ToString(), timeout, methodId);
                        dtmfEvents[0]._success = false;
                    }
                }

                _waitingDTMFEvt = false;
                if (dtmfEvents != null)
                {
                    // Unregisters before returning, so this call's key stops collecting events.
                    _queueAnyEvt.Unregister(_deviceGuid, methodId);
                    return dtmfEvents.ToArray();
                }

                // A timeout with no digits and a current CCo returns a failed DTMF event with an
                // empty string instead of null.
                if (CurrentCco != null)
                {
                    _queueAnyEvt.Unregister(_deviceGuid, methodId);
                    return new CGenericMediaDeviceEvent[] { new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.DTMF, String.Empty) };
                }

            }
            catch (Exception ec)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->WaitForDTMFEvent(): {0} - methodId = {1}", ec.Message, methodId);
            }

            // Reached after an exception, or after a timeout with no current CCo. Both end in null
            // once the key is unregistered.
            _queueAnyEvt.Unregister(_deviceGuid, methodId);
            return null;
        }

        /// <summary>
        /// Single wait for any event on this room's session. All events pending for the session key
        /// are returned as they are, without filtering. There is one WaitOne and no loop, so one
        /// wake ends the call.
        /// </summary>
        public CGenericMediaDeviceEvent[] WaitForANYEvent(int connectionId, int timeout)
        {
            EventQueue<CGenericMediaDeviceEvent> queueLock = null;
            TimeSpan delta = new TimeSpan(0, 0, 0, 0, timeout);
            DateTime now = DateTime.Now;
            DateTime dtEnd = now + delta;
            // Here initDTMF holds whether the handle was signalled. It starts true, so an
            // already-expired deadline skips the wait and still drains the queue.
            bool initDTMF = true;
            CGenericMediaDeviceEvent[] b = null;
            // The key is the current session room id rather than a per-call value, so calls made
            // for the same session use the same subscriber key.
            String methodId = _currentSessionRoomId;
            _queueAnyEvt.Register(this._deviceGuid, methodId);

            try
            {
                // The shared DTMF-wait flag is raised for the duration of this wait and cleared
                // before returning normally.
                _waitingDTMFEvt = true;
                if (_queueAnyEvt.Count(_deviceGuid, methodId) == 0)
                {
                    TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForANYEvent(delta = {1}) - evtANYEvent.Reset - methodId = {2}", _deviceNumber, delta, methodId);
                    _evtANYEvent.Reset();
                }
                else
                {
                    TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForANYEvent(delta = {1}) - evtANYEvent.Set - Count in queue > 0 - methodId = {2}", _deviceNumber, delta, methodId);
                    _evtANYEvent.Set();
                }

                now = DateTime.Now;
                delta = dtEnd - now;
                // WaitOne rejects negative timeouts other than -1 ms, so the wait runs only when
                // time remains. For example, with timeout 0 the remaining delta is zero or
                // negative, the wait is skipped, and the drain below runs at once.
                if (delta.TotalMilliseconds > 0)
                {
                    TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForANYEvent(delta = {1}) - evtANYEvent.WaitOne - methodId = {2}", _deviceNumber, delta, methodId);
                    initDTMF = _evtANYEvent.WaitOne(delta, true);
                }
                else
                {
                    TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForANYEvent(delta = {1}) - delta negative - methodId = {2}", _deviceNumber, delta, methodId);
                }

                if (!initDTMF)
                {
                    TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForANYEvent(timeout = {1}) - evtANYEvent.WaitOne - TIMEOUT and StopDTMFAsync - methodId = {2}", _deviceNumber, timeout, methodId);
                }
                else
                {
                    // puisque le dequeue consomme les evts on lock
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(queueLock = _queueAnyEvt, ref lockTaken);
                        int i, k;
                        k = _queueAnyEvt.Count(_deviceGuid, methodId);
                        // k can be 0 when the handle was signalled with nothing queued. The caller
                        // then gets an empty, non-null array rather than the NONE placeholder.
                        b = new TWS.GenericClass.CGenericMediaDeviceEvent[k];
                        for (i = 0; i < k; i++)
                        {
                            b[i] = _queueAnyEvt.DeQueueEvents(_deviceGuid, methodId);
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(queueLock);
                        }
                    }

                    TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForANYEvent(timeout = {1}) - SUCCESS - methodId = {2} - nber Evts Dequeue = {3}", _deviceNumber, timeout, methodId, b.Length);
                }

                _waitingDTMFEvt = false;
                // Any drained array, even an empty one, is returned as it is.
                if (b != null)
                {
                    TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForANYEvent(evt != null - methodId = {1}", _deviceNumber, methodId);
                    return b;
                }

                // On timeout with a current CCo, the caller gets a failed NONE event instead of
                // null.
                if (CurrentCco != null)
                {
                    TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForANYEvent(evt == null && cco != null - methodId = {1}", _deviceNumber, methodId);
                    return new CGenericMediaDeviceEvent[] { new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.NONE, String.Empty) };
                }

            }
            catch (Exception ec)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->WaitForANYEvent(): {0} - methodId = {1}", ec.Message, methodId);
            }
            return null;
        }

        /// <summary>
        /// Like the two-argument wait, but it first makes sure the call, DTMF and voice helper
        /// threads are running. Whichever of them posts a result first wakes this wait.
        /// </summary>
        public CGenericMediaDeviceEvent[] WaitForANYEvent(int connectionId, int term, int timeout)
        {
            EventQueue<CGenericMediaDeviceEvent> queueLock = null;
            TimeSpan delta = new TimeSpan(0, 0, 0, 0, timeout);
            DateTime now = DateTime.Now;
            DateTime dtEnd = now + delta;
            bool initDTMF = true;
            String methodId = _currentSessionRoomId;
            CGenericMediaDeviceEvent[] b = null;
            _queueAnyEvt.Register(this._deviceGuid, methodId);
            try
            {
                // Priming comes before the helpers start, so a result a helper posts right away is
                // not wiped by this reset.
                if (_queueAnyEvt.Count(_deviceGuid, methodId) == 0)
                {
                    _evtANYEvent.Reset();
                }
                else
                {
                    _evtANYEvent.Set();
                }

                // Each helper thread runs its own wait for the full original timeout and feeds its
                // result back through QueueANYEvent and _evtANYEvent. That is what wakes the
                // WaitOne below. The threads are not joined, so they can keep running after this
                // method returns, and their late results stay queued for the next wait in the same
                // session. A helper still running from an earlier wait serves this one too, so no
                // second helper of its kind is started. They are background threads so they never
                // keep the process alive.
                if (_callEvtThread == null || !_callEvtThread.IsAlive)
                {
                    _callEvtThread = new Thread(this.ThreadTargetCallEvt) { IsBackground = true };
                    _callEvtThread.Start(timeout);
                }
                if (_dtmfEvtThread == null || !_dtmfEvtThread.IsAlive)
                {
                    _dtmfEvtThread = new Thread(this.ThreadTargetDTMFEvt) { IsBackground = true };
                    _dtmfEvtThread.Start(timeout);
                }
                if (_voiceEvtThread == null || !_voiceEvtThread.IsAlive)
                {
                    _voiceEvtThread = new Thread(this.ThreadTargetVoiceEvt) { IsBackground = true };
                    _voiceEvtThread.Start(timeout);
                }

                // Time already spent starting the helpers is taken off the remaining wait.
                now = DateTime.Now;
                delta = dtEnd - now;
                TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForANYEvent(term = {1}, delta = {2}) - evtANYEvent.WaitOne - methodId = {3}", _deviceNumber, term.ToString(), delta, methodId);
                initDTMF = _evtANYEvent.WaitOne(delta, true);
                if (!initDTMF)
                {
                    TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForANYEvent(term = {1}, timeout = {2}) - evtANYEvent.WaitOne - TIMEOUT and StopDTMFAsync - methodId = {3}", _deviceNumber, term.ToString(), timeout, methodId);
                }
                else
                {
                    // puisque le dequeue consomme les evts on lock
                    bool lockTaken = false;
                    try
                    {
                        // Count and dequeue share one lock, so a helper posting at the same moment
                        // cannot change k while the array is filled.
                        Monitor.Enter(queueLock = _queueAnyEvt, ref lockTaken);
                        int i, k;
                        k = _queueAnyEvt.Count(_deviceGuid, methodId);
                        b = new TWS.GenericClass.CGenericMediaDeviceEvent[k];
                        for (i = 0; i < k; i++)
                        {
                            b[i] = _queueAnyEvt.DeQueueEvents(_deviceGuid, methodId);
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(queueLock);
                        }
                    }

                    // The handle is reset after every drain. A later call then blocks until a
                    // helper or the queue signals again, unless its own priming finds events
                    // already pending.
                    _evtANYEvent.Reset();
                    TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForANYEvent(term = {1}, timeout = {2}) - SUCCESS - Events Result count = {3} - methodId = {4}", _deviceNumber, term.ToString(), timeout, b.Length, methodId);
                }

                // A signalled wait returns the drained array, which may be empty. Only a timeout
                // falls through to the placeholder.
                if (b != null)
                    return b;

                // On timeout with a current CCo, a failed NONE event is returned. Without one, the
                // result is null.
                if (CurrentCco != null)
                {
                    return new CGenericMediaDeviceEvent[] { new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.NONE, String.Empty) };
                }

            }
            catch (Exception ec)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->WaitForANYEvent(): {0} - methodId = {1}", ec.Message, methodId);
            }

            return null;
        }

        /// <summary>
        /// Runs on a background helper thread. The timeout arrives boxed through
        /// Thread.Start(object) and is converted back with Convert.ToInt32.
        /// </summary>
        private void ThreadTargetCallEvt(Object timeout)
        {
            // Waits for an INCOMING audio call on this room for the full timeout the outer wait
            // was given.
            CGenericMediaDeviceEvent[] b = waitForCallEvent((int)EClass.cdAudioCall, EConnectionState.INCOMING, Convert.ToInt32(timeout));
            if (b != null)
            {
                // The result is queued before the handle is set, so the woken waiter finds it when
                // it counts the queue. A null result posts nothing and leaves the waiter to its
                // own timeout.
                QueueANYEvent(b);
                _evtANYEvent.Set();
            }
        }
        private void ThreadTargetDTMFEvt(Object timeout)
        {
            // Term 1 makes the DTMF wait end after the first digit. That wait uses its own random
            // key and stops DTMF collection when it finishes.
            CGenericMediaDeviceEvent[] b = WaitForDTMFEvent(1 , Convert.ToInt32(timeout));
            if (b != null)
            {
                QueueANYEvent(b);
                _evtANYEvent.Set();
            }
        }

        private void ThreadTargetVoiceEvt(Object timeout)
        {
            // Waits for a voice STOP event on this room. A non-null result is posted and signalled
            // in the same order as the other helpers.
            CGenericMediaDeviceEvent[] b = WaitForVoiceEvent((int)EClass.cdVoice, EGenericVoiceEvent.STOP, Convert.ToInt32(timeout));
            if (b != null)
            {
                QueueANYEvent(b);
                _evtANYEvent.Set();
            }
        }
    }
}
