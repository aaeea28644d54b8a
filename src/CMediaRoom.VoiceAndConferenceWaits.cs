/*
 * Blocks a caller until a matching voice or conference event is queued for this room's device, the
 * deadline passes, or CurrentCco is found ended. All three methods share one pattern: register a
 * key made of the device GUID and a method id in _queueAnyEvt, raise a waiting flag, then loop on
 * a wait handle, draining every queued event for that key under a lock and filtering the batch
 * against the requested event kind. When CurrentCco is free or its active connection is
 * Disconnected, Timeout or Idle, a synthesized ClearConnection event is returned instead of a
 * match. WaitForVoiceEventInternal differs by taking its method id from the caller, checking
 * end-of-file events against the file being played, and unregistering its key before each return.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TWS_Constants;
using TWS_Logger;
using Telvirex.TWS.GenericClass;

namespace Telvirex.TWS.MediaService
{
    public partial class CMediaRoom : MarshalByRefObject, IGenericMediaDeviceInterface
    {
        /// <summary>
        /// Waits for events voice event.
        /// </summary>
        /// <param name="connectionId">The connection Id</param>
        /// <param name="voiceaction">The voiceaction.</param>
        /// <param name="timeout">The timeout.</param>
        /// <returns>true if event sucessfully handled</returns>
        public CGenericMediaDeviceEvent[] WaitForVoiceEvent(int connectionId, EGenericVoiceEvent voiceaction, int timeout)
        {
            // On success the result holds exactly one event, either the first match or a
            // ClearConnection event. On timeout it holds one Voice event built with an empty
            // string if CurrentCco is set, and is null otherwise. After any exception it is also
            // null.
            CGenericMediaDeviceEvent[] gEvts = null;
            List<CGenericMediaDeviceEvent> gEvtsFiltered = null;
            // The queue key is the session room id read once here, so the whole wait keeps
            // draining that key even if _currentSessionRoomId changes while it blocks.
            string methodId = _currentSessionRoomId;
            // Unlike WaitForVoiceEventInternal, this method never calls Unregister, so the key is
            // still registered after it returns.
            _queueAnyEvt.Register(_deviceGuid, methodId);
            // The flag stays true for the whole wait and is set back to false only once the loop
            // has ended.
            _waitingVoiceEvt = true;
            // Primes the handle before the first wait. With events already queued for this key it
            // is set, so the first pass goes straight to draining. With none it is reset, so a
            // signal left over from an earlier wait cannot end the first WaitOne early.
            if (_queueAnyEvt.Count(_deviceGuid, methodId) == 0)
            {
                _evtVoiceEvent.Reset();
            }
            else
            {
                _evtVoiceEvent.Set();
            }
            // The millisecond timeout becomes a fixed deadline, so waking on events that are then
            // rejected does not restart the clock. For example, a timeout of 5000 started at time
            // T gives max_end T+5 s, and a rejected event at T+2 s leaves 3 s for the next wait.
            TimeSpan t = new TimeSpan(0, 0, 0, 0, timeout);
            DateTime start = DateTime.Now;
            DateTime max_end = start + t;
            try
            {
                while (true)
                {
                    // The remaining time is recomputed from the deadline on every pass, not
                    // carried over from the previous wait.
                    start = DateTime.Now;
                    t = max_end - start;

                    ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEvent(vaction = {1}, delta = {2}) - evtVoiceEvent.WaitOne - methodId = {3}", _deviceNumber, voiceaction.ToString(), t, methodId);
                    // WaitOne is skipped while events are already queued for the key, so they are
                    // drained without blocking. The loop ends when the deadline has passed, or
                    // when the queue is empty and WaitOne runs out the remaining time unsignalled.
                    // A negative timeout makes t negative on the first pass, so nothing is
                    // dequeued.
                    if (t < TimeSpan.Zero || (_queueAnyEvt.Count(_deviceGuid, methodId) == 0 && _evtVoiceEvent.WaitOne(t, true) == false))
                    {
                        ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEvent(vaction = {1}, timeout = {2}) - evtVoiceEvent.WaitOne - TIMEOUT - methodId = {3}", _deviceNumber, voiceaction.ToString(), timeout, methodId);
                        break;
                    }

                    ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEvent(vaction = {1}) - after WaitOne() evtVoiceEvent was set - methodId = {2}", _deviceNumber, voiceaction.ToString(), methodId);

                    // Only connectionId 1 reads the queue. For any other value nothing is
                    // dequeued, the loop repeats until the deadline passes, and the method takes
                    // the timeout return.
                    if (connectionId == 1)
                    {
                        int nCount = 0;
                        // Count and dequeue both run under a lock on _queueAnyEvt, so the nCount
                        // events are taken as one batch against any other holder of that lock.
                        lock (_queueAnyEvt)
                        {
                            // Cleared on every pass so events from an earlier batch are not
                            // examined again when the queue is empty now.
                            gEvts = null;
                            nCount = _queueAnyEvt.Count(_deviceGuid, methodId);
                            if (nCount > 0)
                            {
                                gEvts = new CGenericMediaDeviceEvent[nCount];
                                ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEvent(QueueVoiceEvt count = {1}) - methodId = {2}", _deviceNumber, nCount, methodId);
                                // Every queued event for the key is removed, matching or not.
                                // Events the filter below rejects are dropped, not put back in the
                                // queue.
                                for (int i = 0; i < nCount; i++)
                                {
                                    gEvts[i] = _queueAnyEvt.DeQueueEvents(_deviceGuid, methodId);
                                }
                                // Only the first two drained events are traced, and only when they
                                // are non-null.
                                if (gEvts.Length > 0 && gEvts[0] != null) ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEvent(QueueVoiceEvt) - gEvts[0]: voiceEvent = {1}", _deviceNumber, gEvts[0]._voiceEvent);
                                if (gEvts.Length > 1 && gEvts[1] != null) ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEvent(QueueVoiceEvt) - gCCos[1]: voiceEvent = {1}", _deviceNumber, gEvts[1]._voiceEvent);
                            }
                        }

                        // test evt reçu valide pour la méthode en cours
                        for (int i = 0; gEvts != null && i < gEvts.Length; i++)
                        {
                            // Only Voice-type events can match. With voiceaction Player,
                            // PlayerEndofStop, PlayerPaused, PlayerTerminated or PlayerEndofFile
                            // also match, so a player wait ends on whichever comes first. Any
                            // other action needs an exact match.
                            if (gEvts[i] != null && gEvts[i]._eventType == EGenericMediaDeviceEventType.GenericMediaDeviceEventType_Voice)
                            {
                                if (gEvts[i]._voiceEvent == voiceaction || (voiceaction == EGenericVoiceEvent.GenericVoiceEvent_Player &&
                                           (gEvts[i]._voiceEvent == EGenericVoiceEvent.GenericVoiceEvent_PlayerEndofStop
                                           || gEvts[i]._voiceEvent == EGenericVoiceEvent.GenericVoiceEvent_PlayerPaused
                                            || gEvts[i]._voiceEvent == EGenericVoiceEvent.GenericVoiceEvent_PlayerTerminated
                                            || gEvts[i]._voiceEvent == EGenericVoiceEvent.GenericVoiceEvent_PlayerEndofFile
                                           )))
                                {
                                    if (gEvtsFiltered == null) gEvtsFiltered = new List<CGenericMediaDeviceEvent>();
                                    gEvtsFiltered.Add(gEvts[i]);
                                            // tracer event voice
                                    ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEvent(vaction = {1}, timeout = {2}) - SUCCESS - methodId = {3}", _deviceNumber, voiceaction.ToString(), timeout, methodId);
                                    // The first match ends the scan. Later events in the same
                                    // batch are neither returned nor kept, which is why a
                                    // successful result holds one event.
                                    break;
                                }
                            }

                            // This state test runs after each drained event that did not match,
                            // and needs at least one entry in m_Connections. If CurrentCco is free
                            // or its active connection is Disconnected, Timeout or Idle, the wait
                            // ends with a clear event and the rest of the batch goes unexamined.
                            if (CurrentCco != null && CurrentCco.m_Connections != null && CurrentCco.m_Connections.Length >= 1)
                            {
                                if (CurrentCco.m_ccoState == ECCoState.Free
                                    || (CurrentCco.m_Connections.Length > 0
                                    && CGenericCCo.GetActiveConnection(CurrentCco) != null
                                   && (CGenericCCo.GetActiveConnection(CurrentCco).m_currentState == EConnectionState.Disconnected
                                  || CGenericCCo.GetActiveConnection(CurrentCco).m_currentState == EConnectionState.Timeout
                                  || CGenericCCo.GetActiveConnection(CurrentCco).m_currentState == EConnectionState.Idle)))
                                {
                                    // Carries CurrentCco as its payload, telling the caller the
                                    // connection ended instead of delivering the awaited voice
                                    // event.
                                    if (gEvtsFiltered == null) gEvtsFiltered = new List<CGenericMediaDeviceEvent>();
                                    gEvtsFiltered.Add(new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.GenericMediaDeviceEventType_ClearConnection, CurrentCco));
                                            // tracer event voice
                                    ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEvent(vaction = {1}, timeout = {2}) - NO SUCCESS clearevent - methodId = {3}", _deviceNumber, voiceaction.ToString(), timeout, methodId);
                                    break;
                                }
                            }

                            // An event reaching here was neither matched nor replaced by a clear
                            // event, so it is traced and then lost with the batch.
                            if (gEvts[i] != null)
                            {
                                // tracer event voice
                                ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEvent() - voice event rejected = {1} - methodId = {2}", _deviceNumber, gEvts[i]._voiceEvent.ToString(), methodId);
                            }
                        }

                        // This covers passes with an empty batch or no match. It uses
                        // IsCurrentCCOFree rather than the per-event state test above, so it also
                        // applies when nothing was drained.
                        if (gEvtsFiltered == null || gEvtsFiltered.Count == 0)
                        {
                            // add clear event when CCo status is free
                            if (IsCurrentCCOFree)
                            {
                                if (gEvtsFiltered == null) gEvtsFiltered = new List<CGenericMediaDeviceEvent>();
                                gEvtsFiltered.Add(new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.GenericMediaDeviceEventType_ClearConnection, CurrentCco));
                                // tracer event voice
                                ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEvent(vaction = {1}, timeout = {2}) - NO SUCCESS clearevent - methodId = {3}", _deviceNumber, voiceaction.ToString(), timeout, methodId);
                            }
                        }

                        // A non-empty list ends the loop. Otherwise the wait goes on against the
                        // same deadline with the list still null.
                        if (gEvtsFiltered != null && gEvtsFiltered.Count > 0) break;
                    }

                    // When the key's queue is empty after this pass, the handle is reset so the
                    // next WaitOne blocks for a new signal instead of returning at once on the old
                    // one.
                    if (_queueAnyEvt.Count(_deviceGuid, methodId) == 0)
                    {
                        _evtVoiceEvent.Reset();
                    }
                }
                _waitingVoiceEvt = false;

                // The list is only created when an event is added, so non-null means success or a
                // clear event, and null means the deadline passed.
                if (gEvtsFiltered != null)
                {
                    return gEvtsFiltered.ToArray();
                }
                else if (CurrentCco != null)
                {
                    // Timeout result when CurrentCco exists: a single Voice event built with an
                    // empty string, so the caller gets an array rather than null.
                    CGenericMediaDeviceEvent[] gCCos = new CGenericMediaDeviceEvent[1];
                    gCCos[0] = new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.GenericMediaDeviceEventType_Voice, string.Empty);
                    return gCCos;
                }            
            }
            catch(Exception exc)
            {
                // Exceptions are traced and swallowed, and the method falls through to return
                // null, the same result as a timeout with no CurrentCco.
                ClTrace.WriteLine("Exception CMediaRoom->WaitForVoiceEvent(): {0} - methodId = {1}", exc.Message, methodId);
            }
            return null;
        }

        /// <summary>
        /// Waits for voice evts internal.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="voiceaction">The voiceaction.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="methodId"> </param>
        /// <returns>true if event sucessfully handled</returns>       
        public CGenericMediaDeviceEvent[] WaitForVoiceEventInternal(int connectionId, EGenericVoiceEvent voiceaction, int timeout, string methodId)
        {
            // Same wait loop as WaitForVoiceEvent, keyed by the caller's methodId instead of the
            // session room id, with one extra file-name test on end-of-file events. Each exit path
            // unregisters the key, so no registration is left behind.
            CGenericMediaDeviceEvent[] gEvts = null;
            List<CGenericMediaDeviceEvent> gEvtsFiltered = null;
            _queueAnyEvt.Register(_deviceGuid, methodId);
            // This method sets the same _waitingVoiceEvt flag and uses the same _evtVoiceEvent
            // handle as WaitForVoiceEvent.
            _waitingVoiceEvt = true;
            if (_queueAnyEvt.Count(_deviceGuid, methodId) == 0)
            {
                _evtVoiceEvent.Reset();
            }
            else
            {
                _evtVoiceEvent.Set();
            }
            // Deadline arithmetic matches WaitForVoiceEvent. For example, a 3000 ms wait that has
            // already spent 1200 ms waits 1800 ms on its next pass.
            TimeSpan t = new TimeSpan(0, 0, 0, 0, timeout);
            DateTime start = DateTime.Now;
            DateTime max_end = start + t;
            try
            {
                while (true)
                {
                    start = DateTime.Now;
                    t = max_end - start;

                    ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEventInternal(vaction = {1}, delta = {2}) - evtVoiceEvent.WaitOne - methodId = {3}", _deviceNumber, voiceaction.ToString(), t, methodId);
                    // A key that already holds events is drained without waiting on the handle,
                    // even if the handle is not signalled.
                    if (t < TimeSpan.Zero || (_queueAnyEvt.Count(_deviceGuid, methodId) == 0 && _evtVoiceEvent.WaitOne(t, true) == false))
                    {
                        ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEventInternal(vaction = {1}, timeout = {2}) - evtVoiceEvent.WaitOne - TIMEOUT - methodId = {3}", _deviceNumber, voiceaction.ToString(), timeout, methodId);
                        break;
                    }

                    ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEventInternal(vaction = {1}) - after WaitOne() evtVoiceEvent was set - methodId = {2}", _deviceNumber, voiceaction.ToString(), methodId);

                    // As in the public wait, other connectionId values never drain the queue and
                    // simply run out the deadline.
                    if (connectionId == 1)
                    {
                        int nCount = 0;
                        lock (_queueAnyEvt)
                        {
                            gEvts = null;
                            nCount = _queueAnyEvt.Count(_deviceGuid, methodId);
                            if (nCount > 0)
                            {
                                // The array is sized from the count read under the lock, and the
                                // loop removes every one of those events from the key's queue.
                                gEvts = new CGenericMediaDeviceEvent[nCount];
                                ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEventInternal(QueueVoiceEvt count = {1}) - methodId = {2}", _deviceNumber, nCount, methodId);
                                for (int i = 0; i < nCount; i++)
                                {
                                    gEvts[i] = _queueAnyEvt.DeQueueEvents(_deviceGuid, methodId);
                                }                                
                            }
                        }

                        // test evt reçu valide pour la méthode en cours
                        for (int i = 0; gEvts != null && i < gEvts.Length; i++)
                        {
                            if (gEvts[i] != null && gEvts[i]._eventType == EGenericMediaDeviceEventType.GenericMediaDeviceEventType_Voice)
                            {
                                // Same matching rule as WaitForVoiceEvent: an exact match, or any
                                // of the four player end or pause events when waiting for Player.
                                if (gEvts[i]._voiceEvent == voiceaction || (voiceaction == EGenericVoiceEvent.GenericVoiceEvent_Player &&
                                           (gEvts[i]._voiceEvent == EGenericVoiceEvent.GenericVoiceEvent_PlayerEndofStop
                                           || gEvts[i]._voiceEvent == EGenericVoiceEvent.GenericVoiceEvent_PlayerPaused
                                            || gEvts[i]._voiceEvent == EGenericVoiceEvent.GenericVoiceEvent_PlayerTerminated
                                            || gEvts[i]._voiceEvent == EGenericVoiceEvent.GenericVoiceEvent_PlayerEndofFile
                                           )))
                                {
                                    // An end-of-file event is accepted only when its _fileName and
                                    // _currentFilePlayed are both non-blank and equal ignoring
                                    // case, so "Prompt.WAV" matches "prompt.wav". An end-of-file
                                    // event for another file, or with no file name, falls through
                                    // to the state test and is rejected. Other player events pass
                                    // with no file test.
                                    if(gEvts[i]._voiceEvent != EGenericVoiceEvent.GenericVoiceEvent_PlayerEndofFile 
                                       || (!String.IsNullOrWhiteSpace(gEvts[i]._fileName) 
                                           && !String.IsNullOrWhiteSpace(_currentFilePlayed) 
                                           && gEvts[i]._fileName.ToLower() == _currentFilePlayed.ToLower()))
                                    {
                                        if (gEvtsFiltered == null) gEvtsFiltered = new List<CGenericMediaDeviceEvent>();
                                        gEvtsFiltered.Add(gEvts[i]);
                                        // tracer event voice
                                        ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEventInternal(vaction = {1}, timeout = {2}) - SUCCESS - methodId = {3}", _deviceNumber, voiceaction.ToString(), timeout, methodId);
                                        break;
                                    }
                                }
                            }

                            // Same ended-connection test as the public wait. It is reached for
                            // every unmatched event, including an end-of-file event for the wrong
                            // file.
                            if (CurrentCco != null && CurrentCco.m_Connections != null && CurrentCco.m_Connections.Length >= 1)
                            {
                                if (CurrentCco.m_ccoState == ECCoState.Free
                                    || (CurrentCco.m_Connections.Length > 0
                                    && CGenericCCo.GetActiveConnection(CurrentCco) != null
                                   && (CGenericCCo.GetActiveConnection(CurrentCco).m_currentState == EConnectionState.Disconnected
                                  || CGenericCCo.GetActiveConnection(CurrentCco).m_currentState == EConnectionState.Timeout
                                  || CGenericCCo.GetActiveConnection(CurrentCco).m_currentState == EConnectionState.Idle)))
                                {
                                    if (gEvtsFiltered == null) gEvtsFiltered = new List<CGenericMediaDeviceEvent>();
                                    gEvtsFiltered.Add(new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.GenericMediaDeviceEventType_ClearConnection, CurrentCco));
                                    // tracer event voice
                                    ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEventInternal(vaction = {1}, timeout = {2}) - NO SUCCESS clearevent - methodId = {3}", _deviceNumber, voiceaction.ToString(), timeout, methodId);
                                    break;
                                }
                            }

                            // Rejected events are only traced, then dropped with the rest of the
                            // batch.
                            if (gEvts[i] != null)
                            {
                                // tracer event voice
                                ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEventInternal() - voice event rejected = {1} - methodId = {2}", _deviceNumber, gEvts[i]._voiceEvent.ToString(), methodId);
                            }
                        }

                        // With nothing accepted, IsCurrentCCOFree alone decides whether this pass
                        // returns a clear event.
                        if (gEvtsFiltered == null || gEvtsFiltered.Count == 0)
                        {
                            // add clear event when CCo status is free
                            if (IsCurrentCCOFree)
                            {
                                if (gEvtsFiltered == null) gEvtsFiltered = new List<CGenericMediaDeviceEvent>();
                                gEvtsFiltered.Add(new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.GenericMediaDeviceEventType_ClearConnection, CurrentCco));
                                // tracer event voice
                                ClTrace.WriteLine("{0} - CMediaRoom->WaitForVoiceEventInternal(vaction = {1}, timeout = {2}) - NO SUCCESS clearevent - methodId = {3}", _deviceNumber, voiceaction.ToString(), timeout, methodId);
                            }
                        }

                        if (gEvtsFiltered != null && gEvtsFiltered.Count > 0) break;
                    }

                    // Resetting on an empty queue makes the next pass block rather than spin on a
                    // signal that has already been consumed.
                    if (_queueAnyEvt.Count(_deviceGuid, methodId) == 0)
                    {
                        _evtVoiceEvent.Reset();
                    }
                }
                _waitingVoiceEvt = false;

                // suppression evts

                if (gEvtsFiltered != null)
                {
                    // Unregister precedes each return, so the key is removed whether the wait
                    // matched, ended with a clear event, or timed out.
                    _queueAnyEvt.Unregister(_deviceGuid, methodId);
                    return gEvtsFiltered.ToArray();
                }
                else if (CurrentCco != null)
                {
                    // Timeout with CurrentCco set returns one Voice event built with an empty
                    // string, as the public wait does.
                    CGenericMediaDeviceEvent[] gCCos = new CGenericMediaDeviceEvent[1];
                    gCCos[0] = new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.GenericMediaDeviceEventType_Voice, string.Empty);
                    _queueAnyEvt.Unregister(_deviceGuid, methodId);
                    return gCCos;
                }
            }
            catch (Exception exc)
            {
                // After a traced exception, control falls through to the final Unregister and
                // returns null.
                ClTrace.WriteLine("Exception CMediaRoom->WaitForVoiceEventInternal(): {0} - methodId = {1}", exc.Message, methodId);
            }

            // Reached after an exception, or on timeout when CurrentCco is null.
            _queueAnyEvt.Unregister(_deviceGuid, methodId);
            return null;
        }

        /// <summary>
        /// Waits the confence event.
        /// </summary>
        /// <param name="connectionId">The connection Id</param>
        /// <param name="confEvt">The conference event.</param>
        /// <param name="timeout">The timeout.</param>
        /// <returns>true if event sucessfully handled</returns>
        public CGenericMediaConferenceEvent[] WaitForConferenceEvent(int connectionId, EGenericConferenceEvent confEvt, int timeout)
        {
            // Conference counterpart of WaitForVoiceEvent, with the same session-room key,
            // deadline and drain loop. It uses _evtConfEvent and _waitingConferenceEvt, matches
            // Conference-type events, and wraps each returned event with the session room id,
            // GetConferenceId() and IsInConference. Like WaitForVoiceEvent, it does not unregister
            // its key.
            CGenericMediaDeviceEvent[] gEvts = null;
            List<CGenericMediaConferenceEvent> gEvtsFiltered = null;
            string methodId = _currentSessionRoomId;
            _queueAnyEvt.Register(_deviceGuid, methodId);
            // Conference waits have their own flag and handle but share the queue key with the
            // voice waits, so a voice wait and a conference wait in the same session drain the
            // same queue.
            _waitingConferenceEvt = true;
            if (_queueAnyEvt.Count(_deviceGuid, methodId) == 0)
            {
                _evtConfEvent.Reset();
            }
            else
            {
                _evtConfEvent.Set();
            }
            // The timeout becomes a fixed deadline, as in the voice waits.
            TimeSpan t = new TimeSpan(0, 0, 0, 0, timeout);
            DateTime start = DateTime.Now;
            DateTime max_end = start + t;
            try
            {
                while (true)
                {
                    start = DateTime.Now;
                    t = max_end - start;

                    ClTrace.WriteLine("{0} - CMediaRoom->WaitForConferenceEvent(vaction = {1}, delta = {2}) - evtConfEvent.WaitOne - methodId = {3}", _deviceNumber, confEvt.ToString(), t, methodId);
                    // Exit conditions match the voice waits: past the deadline, or an empty queue
                    // with WaitOne timing out.
                    if (t < TimeSpan.Zero || (_queueAnyEvt.Count(_deviceGuid, methodId) == 0 && _evtConfEvent.WaitOne(t, true) == false))
                    {
                        ClTrace.WriteLine("{0} - CMediaRoom->WaitForConferenceEvent(vaction = {1}, timeout = {2}) - evtConfEvent.WaitOne - TIMEOUT - methodId = {3}", _deviceNumber, confEvt.ToString(), timeout, methodId);
                        break;
                    }

                    ClTrace.WriteLine("{0} - CMediaRoom->WaitForConferenceEvent(vaction = {1}) - after WaitOne() evtConfEvent was set - methodId = {2}", _deviceNumber, confEvt.ToString(), methodId);

                    // Only connectionId 1 drains the queue. Any other value runs until the
                    // deadline and returns the timeout result.
                    if (connectionId == 1)
                    {
                        int nCount = 0;
                        lock (_queueAnyEvt)
                        {
                            gEvts = null;
                            nCount = _queueAnyEvt.Count(_deviceGuid, methodId);
                            if (nCount > 0)
                            {
                                gEvts = new CGenericMediaDeviceEvent[nCount];
                                ClTrace.WriteLine("{0} - CMediaRoom->WaitForConferenceEvent(QueueConfEvt count = {1}) - methodId = {2}", _deviceNumber, nCount, methodId);
                                // The whole batch for the key is removed, and non-conference
                                // events in it are discarded after the scan.
                                for (int i = 0; i < nCount; i++)
                                {
                                    gEvts[i] = _queueAnyEvt.DeQueueEvents(_deviceGuid, methodId);
                                }
                            }
                        }

                        // test evt reçu valide pour la méthode en cours
                        for (int i = 0; gEvts != null && i < gEvts.Length; i++)
                        {
                            // Only Conference-type events match. With confEvt All, any of
                            // Initialized, Added, Removed, Terminated or Stopped is accepted. Any
                            // other confEvt needs an exact match.
                            if (gEvts[i] != null && gEvts[i]._eventType == EGenericMediaDeviceEventType.GenericMediaDeviceEventType_Conference)
                            {
                                if (gEvts[i]._confEvent == confEvt || (confEvt == EGenericConferenceEvent.GenericConferenceEvent_All &&
                                           (gEvts[i]._confEvent == EGenericConferenceEvent.GenericConferenceEvent_Initialized
                                           || gEvts[i]._confEvent == EGenericConferenceEvent.GenericConferenceEvent_Added
                                           || gEvts[i]._confEvent == EGenericConferenceEvent.GenericConferenceEvent_Removed
                                            || gEvts[i]._confEvent == EGenericConferenceEvent.GenericConferenceEvent_Terminated
                                            || gEvts[i]._confEvent == EGenericConferenceEvent.GenericConferenceEvent_Stopped
                                           )))
                                {
                                    if (gEvtsFiltered == null) gEvtsFiltered = new List<CGenericMediaConferenceEvent>();
                                    // The session room id, conference id and IsInConference are
                                    // read when the match is wrapped, after the wait, not when the
                                    // wait began.
                                    gEvtsFiltered.Add(new CGenericMediaConferenceEvent(gEvts[i], _currentSessionRoomId, GetConferenceId(),IsInConference));
                                    // tracer event voice
                                    ClTrace.WriteLine("{0} - CMediaRoom->WaitForConferenceEvent(confEvt = {1}, timeout = {2}) - SUCCESS - methodId = {3}", _deviceNumber, confEvt.ToString(), timeout, methodId);
                                    break;
                                }
                            }

                            if (CurrentCco != null && CurrentCco.m_Connections != null && CurrentCco.m_Connections.Length >= 1)
                            {
                                if (CurrentCco.m_ccoState == ECCoState.Free
                                    || (CurrentCco.m_Connections.Length > 0
                                    && CGenericCCo.GetActiveConnection(CurrentCco) != null
                                   && (CGenericCCo.GetActiveConnection(CurrentCco).m_currentState == EConnectionState.Disconnected
                                  || CGenericCCo.GetActiveConnection(CurrentCco).m_currentState == EConnectionState.Timeout
                                  || CGenericCCo.GetActiveConnection(CurrentCco).m_currentState == EConnectionState.Idle)))
                                {
                                    if (gEvtsFiltered == null) gEvtsFiltered = new List<CGenericMediaConferenceEvent>();
                                    // The clear event is wrapped the same way, so the caller
                                    // always receives CGenericMediaConferenceEvent entries.
                                    gEvtsFiltered.Add(new CGenericMediaConferenceEvent(new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.GenericMediaDeviceEventType_ClearConnection, CurrentCco), _currentSessionRoomId, GetConferenceId(), IsInConference));
                                    // tracer event voice
                                    ClTrace.WriteLine("{0} - CMediaRoom->WaitForConferenceEvent(confEvt = {1}, timeout = {2}) - NO SUCCESS clearevent - methodId = {3}", _deviceNumber, confEvt.ToString(), timeout, methodId);
                                    break;
                                }
                            }

                            // The traced value is _confEvent even when the rejected event was of
                            // another type.
                            if (gEvts[i] != null)
                            {
                                // tracer event voice
                                ClTrace.WriteLine("{0} - CMediaRoom->WaitForConferenceEvent() - conference event rejected = {1} - methodId = {2}", _deviceNumber, gEvts[i]._confEvent.ToString(), methodId);
                            }
                        }

                        if (gEvtsFiltered == null || gEvtsFiltered.Count == 0)
                        {
                            // add clear event when CCo status is free
                            if (IsCurrentCCOFree)
                            {
                                if (gEvtsFiltered == null) gEvtsFiltered = new List<CGenericMediaConferenceEvent>();
                                // The fallback clear event is wrapped with the same three room
                                // values as a real match.
                                gEvtsFiltered.Add(new CGenericMediaConferenceEvent(new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.GenericMediaDeviceEventType_ClearConnection, CurrentCco), _currentSessionRoomId, GetConferenceId(),IsInConference));
                                // tracer event voice
                                ClTrace.WriteLine("{0} - CMediaRoom->WaitForConferenceEvent(confEvt = {1}, timeout = {2}) - NO SUCCESS clearevent - methodId = {3}", _deviceNumber, confEvt.ToString(), timeout, methodId);
                            }
                        }

                        if (gEvtsFiltered != null && gEvtsFiltered.Count > 0) break;
                    }

                    if (_queueAnyEvt.Count(_deviceGuid, methodId) == 0)
                    {
                        // Same reset-on-empty rule as the voice waits, applied to the conference
                        // handle.
                        _evtConfEvent.Reset();
                    }
                }
                // Cleared only after a normal exit from the loop.
                _waitingConferenceEvt = false;

                if (gEvtsFiltered != null)
                {
                    return gEvtsFiltered.ToArray();
                }
                else if (CurrentCco != null)
                {
                    // The timeout fallback with CurrentCco set is a one-element array whose only
                    // element is null, unlike the voice waits, which fill it with a Voice event.
                    // Callers must check the element as well as the array.
                    CGenericMediaConferenceEvent[] gCCos = new CGenericMediaConferenceEvent[1];
                    return gCCos; 
                }
            }
            catch (Exception exc)
            {
                // Exceptions are traced and swallowed, and the method returns null.
                ClTrace.WriteLine("Exception CMediaRoom->WaitForConferenceEvent(): {0} - methodId = {1}", exc.Message, methodId);
            }
            return null;
        }
    }
}
