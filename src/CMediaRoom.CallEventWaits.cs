/*
 * Blocks the caller until call events for this device and a method key arrive or a millisecond
 * deadline passes, then filters those events into the array handed back to the application. Both
 * methods register the key in the per-device queue _queueAnyEvt and share one wake-up event,
 * _evtInternalCallEvent, which is set or reset according to whether the key has pending events. On
 * each wake-up a batch is drained under a lock, and each event is judged by its CCo's active
 * connection against the wanted state and callIdDenied. If nothing qualifies while the current CCo
 * is free, a synthetic failed clear event may be added. The consultation variant always wants eAny
 * and also sets _evtWaitConsultationCallEvent when it returns events while a denied id is given.
 */
using Telvirex.TWS.GenericClass;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TWS_Constants;
using TWS_Logger;

namespace Telvirex.TWS.MediaService
{
    /// <summary>
    /// External interface for CMediaRoom.
    /// </summary>
    public partial class CMediaRoom : MarshalByRefObject, IGenericMediaDeviceInterface
    {
        #region Internal Call Event Handling

        /// <summary>
        /// Waits for a event
        /// </summary>
        public CGenericMediaDeviceEvent[] waitForCallEventInternal(int connectionId, EConnectionState connectionState, int timeout, string methodId, string callIdDenied = "")
        {
            // timeout is in milliseconds. fEnd fixes one absolute deadline, so time spent on
            // batches that yield nothing counts against it. Example: with timeout 3000 starting at
            // T, the deadline is T+3s, and if a wake-up at T+1.2s brings nothing usable, the next
            // wait is at most 1.8s.
            TimeSpan fTimeout = new TimeSpan(0, 0, 0, 0, timeout);
            DateTime fStart = DateTime.Now;
            DateTime fEnd = fStart + fTimeout;

            //for notification to app:
            CGenericMediaDeviceEvent[] gEvts = null;
            // Every path that creates this list adds an event to it at once, so a non-null list
            // always holds at least one event. The return after the loop relies on this.
            List<CGenericMediaDeviceEvent> eventsForApp = null;

            // The key "internal" gets the first five characters of _currentSessionRoomId appended,
            // so internal waits of different session rooms use different queue keys. This runs
            // before the try block, so an exception from Substring reaches the caller.
            if (methodId == "internal")
            {
                methodId += _currentSessionRoomId.Substring(0, 5);
            }
            // Registers the key under this device's guid. Every later Count and DeQueueEvents call
            // uses the same guid/methodId pair, so methodId must not change after this point.
            this._queueAnyEvt.Register(this._deviceGuid, methodId);

            // Aligns the shared wake-up event with this key's queue. It is reset when nothing is
            // pending, so WaitOne blocks, and set when events are already waiting.
            if (_queueAnyEvt.Count(this._deviceGuid, methodId) == 0)
            {
                this._evtInternalCallEvent.Reset();
            }
            else
            {
                this._evtInternalCallEvent.Set();
            }


            try
            {
                while (true)
                {
                    fStart = DateTime.Now;
                    // The remaining time shrinks on every pass. Once the deadline has passed, this
                    // span is negative and the loop ends as on a timeout.
                    fTimeout = fEnd - fStart;

                    // Testing for a negative span before WaitOne also keeps negative values away
                    // from WaitOne, which throws for any negative span other than -1 ms.
                    ClTrace.WriteLine("{0} - (state = {1}, delta = {2}) - evtInternalCallEvent.WaitOne - methodId = {3}", this._deviceNumber, connectionState.ToString(), fTimeout, methodId);
                    // The second argument, exitContext, is true. A false return means the
                    // remaining time ran out, and the loop ends with nothing new collected. Events
                    // already queued for this method are read without waiting, so a reset by
                    // another waiter of this device cannot hold them back.
                    if (fTimeout < TimeSpan.Zero || (this._queueAnyEvt.Count(this._deviceGuid, methodId) == 0 && !this._evtInternalCallEvent.WaitOne(fTimeout, true)))
                    {
                        // At a timeout exit eventsForApp is still null, because any earlier pass
                        // that accepted an event would already have left the loop. The result is
                        // therefore the timeout event or null.
                        ClTrace.WriteLine("{0} - (state = {1}, timeout = {2}) - evtInternalCallEvent.WaitOne - TIMEOUT - methodId = {3}", this._deviceNumber, connectionState.ToString(), timeout, methodId);
                        break;
                    }
                    ClTrace.WriteLine("{0} - (state = {1}) - after WaitOne() evtInternalCallEvent was set - methodId = {2}", this._deviceNumber, connectionState.ToString(), methodId);
                    // Only connectionId 1 reads and judges the queue. For any other value nothing
                    // is dequeued or accepted, so the loop ends only at the deadline or on an
                    // exception.
                    if (connectionId == 1)
                    {
                        // The count is read inside the lock and exactly that many events are
                        // dequeued. Events that arrive after the count stay queued for the next
                        // pass.
                        lock (_queueAnyEvt)
                        {
                            gEvts = null;
                            int count = this._queueAnyEvt.Count(this._deviceGuid, methodId);
                            if (count > 0)
                            {
                                gEvts = new CGenericMediaDeviceEvent[count];
                                ClTrace.WriteLine("{0} -(QueueCallEvt count = {1}) - methodId = {2}", this._deviceNumber, count, methodId);

                                for (int i = 0; i < count; i++)
                                {
                                    gEvts[i] = this._queueAnyEvt.DeQueueEvents(this._deviceGuid, methodId);
                                }
                                // Only the first two events of a batch are traced, and each only
                                // when it has a CCo with an active connection.
                                if (gEvts.Length > 0 && gEvts[0] != null && gEvts[0]._cco != null && CGenericCCo.GetActiveConnection(gEvts[0]._cco) != null)
                                {
                                    ClTrace.WriteLine("{0} - (QueueCallEvt) - gCCos[0]: state = {1}, conn.state = {2} - methodId = {3}", this._deviceNumber, gEvts[0]._cco.m_ccoState, CGenericCCo.GetActiveConnection(gEvts[0]._cco).m_currentState, methodId);
                                }
                                if (gEvts.Length > 1 && gEvts[1] != null && gEvts[1]._cco != null && CGenericCCo.GetActiveConnection(gEvts[1]._cco) != null)
                                {
                                    ClTrace.WriteLine("{0} - (QueueCallEvt) - gCCos[1]: state = {1}, conn.state = {2} - methodId = {3}", this._deviceNumber, gEvts[1]._cco.m_ccoState, CGenericCCo.GetActiveConnection(gEvts[1]._cco).m_currentState, methodId);
                                }
                            }
                        }
                        // gEvts holds this pass's batch only; a wake-up that finds the queue
                        // empty checks no event.
                        for (int i = 0; gEvts != null && i < gEvts.Length; i++)
                        {
                            // This branch takes data events whose CCo and connection array exist
                            // and judges them by the active connection. Events of any other type
                            // match neither branch. Since they are already dequeued, they are
                            // dropped.
                            if (gEvts[i] != null && gEvts[i]._eventType == EGenericMediaDeviceEventType.eData && gEvts[i]._cco != null && gEvts[i]._cco.m_Connections != null)
                            {

                                var conn = CGenericCCo.GetActiveConnection(gEvts[i]._cco);
                                if (conn != null)
                                {
                                    ClTrace.WriteLine("{0} - (state = {1}) - activeConn of CCo[{2}].state = {3} - methodId = {4}", this._deviceNumber, connectionState.ToString(), i, conn.m_currentState, methodId);
                                }
                                else
                                {
                                    ClTrace.WriteLine("{0} - (state = {1}) - activeConn of CCo[{2}] = null, methodId = {3}", this._deviceNumber, connectionState.ToString(), i, methodId);
                                }

                                if (conn != null)
                                {
                                    // Accepted unchanged when the active connection is in the
                                    // wanted state, or eAny was asked for, and its id is not
                                    // callIdDenied.
                                    if ((conn.m_currentState == connectionState || connectionState == EConnectionState.eAny) && conn.m_connectionId != callIdDenied)
                                    {
                                        if (eventsForApp == null)
                                        {
                                            eventsForApp = new List<CGenericMediaDeviceEvent>();
                                        }
                                        eventsForApp.Add(gEvts[i]);
                                        ClTrace.WriteLine("{0} - (state = {1}, timeout = {2}) - SUCCESS - methodId = {3}", this._deviceNumber, connectionState.ToString(), timeout, methodId);
                                    }
                                    else if ((gEvts[i]._cco.m_ccoState == ECCoState.eUnassigned || conn.m_currentState == EConnectionState.eCleared || conn.m_currentState == EConnectionState.eFailed || conn.m_currentState == EConnectionState.eNull || connectionState == EConnectionState.eNull) && conn.m_connectionId != callIdDenied)
                                    {
                                        // This point is reached when the connection is not in the
                                        // wanted state but the CCo is unassigned, the active
                                        // connection is cleared, failed or null, or the caller
                                        // asked for eNull. The denied id is still excluded.
                                        if (eventsForApp == null)
                                        {
                                            eventsForApp = new List<CGenericMediaDeviceEvent>();
                                        }
                                        // The event object is changed in place into a failed
                                        // eClearEvent only when the caller waited for a specific
                                        // state other than cleared, failed, null or any. For those
                                        // four it is returned as dequeued. Example: a wait for
                                        // some other state meets a cleared connection, and the
                                        // event comes back with _success false and type
                                        // eClearEvent.
                                        if (connectionState != EConnectionState.eCleared && connectionState != EConnectionState.eFailed
                                            && connectionState != EConnectionState.eNull && connectionState != EConnectionState.eAny)
                                        {
                                            gEvts[i]._success = false;
                                            gEvts[i]._eventType = EGenericMediaDeviceEventType.eClearEvent;
                                        }
                                        eventsForApp.Add(gEvts[i]);
                                        ClTrace.WriteLine("{0} - (state = {1}, timeout = {2}) - NO SUCCESS clearevent - methodId = {3}", this._deviceNumber, connectionState.ToString(), timeout, methodId);
                                    }
                                    else if (conn.m_connectionId != callIdDenied
                                        && gEvts[i]._cco.m_Connections.Length >= 2 && conn.m_currentState == EConnectionState.eIdle)
                                    {
                                        // This case needs at least two connections on the CCo,
                                        // with the active one idle. The held connection is then
                                        // checked.
                                        var heldConn = CGenericCCo.GetHeldConnection(gEvts[i]._cco);
                                        if (heldConn != null
                                        && heldConn.m_currentState == EConnectionState.eDisconnected
                                        && heldConn.m_currentReason == TWS_Constants.EStateReason.eDisconnected)
                                        {
                                            //Leg was cleared because the other leg got disconnected, return an event
                                            var evNewState = gEvts[i];
                                            // The queued event is changed in place: _success
                                            // becomes false and its type stays eData, since this
                                            // branch only takes data events.
                                            evNewState._success = false;
                                            evNewState._eventType = EGenericMediaDeviceEventType.eData;
                                            if (eventsForApp == null)
                                            {
                                                eventsForApp = new List<CGenericMediaDeviceEvent>();
                                            }
                                            eventsForApp.Add(evNewState);
                                            ClTrace.WriteLine("{0} - (state = {1}, timeout = {2}) - NO SUCCESS disconnected held device - methodId = {3}", this._deviceNumber, connectionState.ToString(), timeout, methodId);
                                        }
                                        else
                                        {
                                            // Here the held connection is missing or not
                                            // disconnected for reason eDisconnected. The event is
                                            // only traced and is not returned.
                                            ClTrace.WriteLine("{0} - gEvts[i]._cco != null but... ... - methodId = {1}", this._deviceNumber, methodId);
                                        }
                                    }
                                    else
                                    {
                                        // No acceptance case matched, which includes a connection
                                        // whose id is callIdDenied. The event is traced and
                                        // discarded.
                                        ClTrace.WriteLine("{0} - gEvts[i]._cco != null but... - methodId = {1}", this._deviceNumber, methodId);
                                    }
                                }
                                else
                                {
                                    // A CCo without an active connection gives no state to
                                    // compare, so the event is discarded.
                                    ClTrace.WriteLine("{0} - gEvts[i]._cco != null but... - methodId = {1}", this._deviceNumber, methodId);
                                }
                            }
                            else if (gEvts[i] != null && gEvts[i]._eventType == EGenericMediaDeviceEventType.eData)
                            {
                                // This branch takes data events that lack a CCo or a connection
                                // array. With no connection state to check, they are accepted only
                                // when the caller waits for eAny or eNull and the call is not
                                // denied.
                                bool isDeniedCall = false;
                                ClTrace.WriteLine("{0} - gEvts[i]._cco = null - methodId = {1}", this._deviceNumber, methodId);

                                if (!string.IsNullOrEmpty(callIdDenied))
                                {
                                    var conn = CGenericCCo.GetActiveConnection(gEvts[i]._cco);
                                    if (conn != null && conn.m_connectionId == callIdDenied)
                                    {
                                        isDeniedCall = true;
                                    }
                                }


                                if (!isDeniedCall
                                    && (connectionState == EConnectionState.eAny ||
                                        connectionState == EConnectionState.eNull))
                                {
                                    if (eventsForApp == null)
                                    {
                                        eventsForApp = new List<CGenericMediaDeviceEvent>();
                                    }
                                    eventsForApp.Add(gEvts[i]);
                                    ClTrace.WriteLine("{0} - (state = {1}, timeout = {2}) - SUCCESS - methodId = {3}", this._deviceNumber, connectionState.ToString(), timeout, methodId);
                                }
                            }
                        }

                        // This fallback runs only when this pass accepted no event.
                        if (eventsForApp == null || eventsForApp.Count == 0)
                        {
                            // The fallback applies only while the current CCo is free. It also
                            // needs either a wake-up with an empty queue (gEvts null) or a batch
                            // holding at least one data or clear event. A batch of other types
                            // alone gets no fallback.
                            if (this.IsCurrentCCOFree)
                            {
                                //Only possible when we want a call but no BlindXfer/Conference
                                //so it get's handled more generically: return stored stuff:
                                //required for thunder answer to work.
                                if (gEvts == null || gEvts.Any(e => (e._eventType == EGenericMediaDeviceEventType.eData ||
                                    e._eventType == EGenericMediaDeviceEventType.eClearEvent)))
                                {
                                    // Here the denied id is checked against CurrentCco's active
                                    // connection, not against a queued event. When they match,
                                    // nothing is added, the NO SUCCESS trace is still written, and
                                    // the loop keeps waiting.
                                    bool isDeniedCall = false;
                                    if (!string.IsNullOrEmpty(callIdDenied))
                                    {
                                        var conn = CGenericCCo.GetActiveConnection(CurrentCco);
                                        if (conn != null && conn.m_connectionId == callIdDenied)
                                        {
                                            isDeniedCall = true;
                                        }
                                    }

                                    if (!isDeniedCall)
                                    {
                                        if (eventsForApp == null)
                                        {
                                            eventsForApp = new List<CGenericMediaDeviceEvent>();
                                        }
                                        // Builds a new failed eClearEvent around CurrentCco
                                        // instead of reusing a dequeued event.
                                        eventsForApp.Add(new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.eClearEvent, CurrentCco));
                                    }
                                    ClTrace.WriteLine("{0} - (state = {1}, timeout = {2}) - NO SUCCESS clearevent - methodId = {3}", this._deviceNumber, connectionState.ToString(), timeout, methodId);
                                }
                            }
                        }


                        // Any accepted event ends the wait, and the whole list from this pass is
                        // returned together.
                        if (eventsForApp != null && eventsForApp.Count > 0)
                        {
                            break;
                        }
                    }

                    // At the end of each pass the event is reset only when this key's queue is
                    // empty, so the next WaitOne blocks until a new Set. If events remain, the
                    // next pass skips waiting.
                    if (_queueAnyEvt.Count(this._deviceGuid, methodId) == 0)
                    {
                        this._evtInternalCallEvent.Reset();
                    }
                }//Ende while(true)


                // eventsForApp is non-null only when the loop ended on accepted events.
                if (eventsForApp != null)
                {
                    // Returns the events in the order they were accepted, which follows their
                    // queue order.
                    return eventsForApp.ToArray();
                }
                else if (this.CurrentCco != null)
                {
                    //-> timeout
                    return new CGenericMediaDeviceEvent[]
                    {
                        new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.eData, string.Empty)
                    };
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The method then returns null, just as for
                // a timeout without a current CCo.
                ClTrace.WriteLine("Exception (): {0} - methodId = {1}", ex.Message, methodId);
            }
            // null means either a timeout with no CurrentCco or a caught exception. A caller
            // cannot tell these apart from the return value.
            return null;
        }
        #endregion

        #region Consultation Internal Call Event Handling

        /// <summary>
        /// Returns when something happens inside the consultation call manager.
        /// </summary>
        public CGenericMediaDeviceEvent[] waitForConsultationCallEventInternal(int connectionId, int timeout, string methodId, string callIdDenied = "")
        {
            // Uses the same single-deadline scheme as waitForCallEventInternal. Example: timeout
            // 2000 gives a deadline 2s after entry, however many wake-ups yield nothing.
            TimeSpan fTimeout = new TimeSpan(0, 0, 0, 0, timeout);
            DateTime fStart = DateTime.Now;
            DateTime fEnd = fStart + fTimeout;
            // The wanted state is fixed to eAny. Every non-denied active connection passes the
            // first test unchanged, and data events without a CCo are accepted unless denied.
            EConnectionState connectionState = EConnectionState.eAny;

            //for notification to app:
            CGenericMediaDeviceEvent[] gEvts = null;
            // A non-null list always holds at least one event, as in the first method.
            List<CGenericMediaDeviceEvent> eventsForApp = null;

            // Same key widening as in waitForCallEventInternal. It also runs before the try block.
            if (methodId == "internal")
            {
                methodId += _currentSessionRoomId.Substring(0, 5);
            }
            // Registers the key under the device guid. The wake-up event preset below is the same
            // _evtInternalCallEvent that the first method uses, so both kinds of waits on one
            // device share it.
            this._queueAnyEvt.Register(this._deviceGuid, methodId);

            if (_queueAnyEvt.Count(this._deviceGuid, methodId) == 0)
            {
                this._evtInternalCallEvent.Reset();
            }
            else
            {
                this._evtInternalCallEvent.Set();
            }


            try
            {
                while (true)
                {
                    fStart = DateTime.Now;
                    // The remaining time is recomputed on every pass and turns negative once the
                    // deadline has passed.
                    fTimeout = fEnd - fStart;

                    ClTrace.WriteLine("{0} - (state = {1}, delta = {2}) - evtInternalCallEvent.WaitOne - methodId = {3}", this._deviceNumber, connectionState.ToString(), fTimeout, methodId);
                    // A negative span ends the wait without calling WaitOne, which throws for
                    // negative spans other than -1 ms. Pending events for this key skip the wait
                    // entirely.
                    if (fTimeout < TimeSpan.Zero || (this._queueAnyEvt.Count(this._deviceGuid, methodId) == 0 && !this._evtInternalCallEvent.WaitOne(fTimeout, true)))
                    {
                        // eventsForApp is always null here, so the result depends only on
                        // CurrentCco.
                        ClTrace.WriteLine("{0} - (state = {1}, timeout = {2}) - evtInternalCallEvent.WaitOne - TIMEOUT - methodId = {3}", this._deviceNumber, connectionState.ToString(), timeout, methodId);
                        break;
                    }
                    ClTrace.WriteLine("{0} - (state = {1}) - after WaitOne() evtInternalCallEvent was set - methodId = {2}", this._deviceNumber, connectionState.ToString(), methodId);

                    // As in the first method, only connectionId 1 dequeues. Other values just wait
                    // out the deadline.
                    if (connectionId == 1)
                    {
                        // The count is read and exactly that many events are taken under the queue
                        // lock. Later arrivals wait for the next pass.
                        lock (this._queueAnyEvt)
                        {
                            gEvts = null;
                            int count = this._queueAnyEvt.Count(this._deviceGuid, methodId);
                            if (count > 0)
                            {
                                gEvts = new CGenericMediaDeviceEvent[count];
                                ClTrace.WriteLine("{0} -(QueueCallEvt count = {1}) - methodId = {2}", this._deviceNumber, count, methodId);

                                for (int i = 0; i < count; i++)
                                {
                                    gEvts[i] = this._queueAnyEvt.DeQueueEvents(this._deviceGuid, methodId);
                                }
                                if (gEvts.Length > 0 && gEvts[0] != null && gEvts[0]._cco != null && CGenericCCo.GetActiveConnection(gEvts[0]._cco) != null)
                                {
                                    ClTrace.WriteLine("{0} - (QueueCallEvt) - gCCos[0]: state = {1}, conn.state = {2} - methodId = {3}", this._deviceNumber, gEvts[0]._cco.m_ccoState, CGenericCCo.GetActiveConnection(gEvts[0]._cco).m_currentState, methodId);
                                }
                                if (gEvts.Length > 1 && gEvts[1] != null && gEvts[1]._cco != null && CGenericCCo.GetActiveConnection(gEvts[1]._cco) != null)
                                {
                                    ClTrace.WriteLine("{0} - (QueueCallEvt) - gCCos[1]: state = {1}, conn.state = {2} - methodId = {3}", this._deviceNumber, gEvts[1]._cco.m_ccoState, CGenericCCo.GetActiveConnection(gEvts[1]._cco).m_currentState, methodId);
                                }
                            }
                        }
                        // Each event goes through the same classification as in
                        // waitForCallEventInternal, with the wanted state fixed to eAny.
                        for (int i = 0; gEvts != null && i < gEvts.Length; i++)
                        {
                            if (gEvts[i] != null && gEvts[i]._eventType == EGenericMediaDeviceEventType.eData && gEvts[i]._cco != null && gEvts[i]._cco.m_Connections != null)
                            {

                                var conn = CGenericCCo.GetActiveConnection(gEvts[i]._cco);
                                if (conn != null)
                                {
                                    ClTrace.WriteLine("{0} - (state = {1}) - activeConn of CCo[{2}].state = {3} - methodId = {4}", this._deviceNumber, connectionState.ToString(), i, conn.m_currentState, methodId);
                                }
                                else
                                {
                                    ClTrace.WriteLine("{0} - (state = {1}) - activeConn of CCo[{2}] = null, methodId = {3}", this._deviceNumber, connectionState.ToString(), i, methodId);
                                }

                                if (conn != null)
                                {

                                    // With eAny, this accepts any active connection whose id
                                    // differs from callIdDenied.
                                    if ((conn.m_currentState == connectionState || connectionState == EConnectionState.eAny) && conn.m_connectionId != callIdDenied)
                                    {
                                        if (eventsForApp == null)
                                        {
                                            eventsForApp = new List<CGenericMediaDeviceEvent>();
                                        }
                                        eventsForApp.Add(gEvts[i]);
                                        ClTrace.WriteLine("{0} - (state = {1}, timeout = {2}) - SUCCESS - methodId = {3}", this._deviceNumber, connectionState.ToString(), timeout, methodId);
                                    }
                                    else if ((gEvts[i]._cco.m_ccoState == ECCoState.eUnassigned || conn.m_currentState == EConnectionState.eCleared || conn.m_currentState == EConnectionState.eFailed || conn.m_currentState == EConnectionState.eNull || connectionState == EConnectionState.eNull) && conn.m_connectionId != callIdDenied)
                                    {
                                        if (eventsForApp == null)
                                        {
                                            eventsForApp = new List<CGenericMediaDeviceEvent>();
                                        }
                                        if (connectionState != EConnectionState.eCleared && connectionState != EConnectionState.eFailed
                                            && connectionState != EConnectionState.eNull && connectionState != EConnectionState.eAny)
                                        {
                                            gEvts[i]._success = false;
                                            gEvts[i]._eventType = EGenericMediaDeviceEventType.eClearEvent;
                                        }
                                        eventsForApp.Add(gEvts[i]);
                                        ClTrace.WriteLine("{0} - (state = {1}, timeout = {2}) - NO SUCCESS clearevent - methodId = {3}", this._deviceNumber, connectionState.ToString(), timeout, methodId);
                                    }
                                    else if (conn.m_connectionId != callIdDenied
                                        && gEvts[i]._cco.m_Connections.Length >= 2 && conn.m_currentState == EConnectionState.eIdle)
                                    {
                                        var heldConn = CGenericCCo.GetHeldConnection(gEvts[i]._cco);
                                        if (heldConn != null
                                        && heldConn.m_currentState == EConnectionState.eDisconnected
                                        && heldConn.m_currentReason == TWS_Constants.EStateReason.eDisconnected)
                                        {
                                            //Leg was cleared because the other leg got disconnected, return an event
                                            var evNewState = gEvts[i];
                                            evNewState._success = false;
                                            evNewState._eventType = EGenericMediaDeviceEventType.eData;
                                            if (eventsForApp == null)
                                            {
                                                eventsForApp = new List<CGenericMediaDeviceEvent>();
                                            }
                                            eventsForApp.Add(evNewState);
                                            ClTrace.WriteLine("{0} - (state = {1}, timeout = {2}) - NO SUCCESS disconnected held device - methodId = {3}", this._deviceNumber, connectionState.ToString(), timeout, methodId);
                                        }
                                        else
                                        {
                                            ClTrace.WriteLine("{0} - gEvts[i]._cco != null but... ... - methodId = {1}", this._deviceNumber, methodId);
                                        }
                                    }
                                    else
                                    {
                                        ClTrace.WriteLine("{0} - gEvts[i]._cco != null but... - methodId = {1}", this._deviceNumber, methodId);
                                    }
                                }
                                else
                                {
                                    ClTrace.WriteLine("{0} - gEvts[i]._cco != null but... - methodId = {1}", this._deviceNumber, methodId);
                                }

                            }
                            else if (gEvts[i] != null && gEvts[i]._eventType == EGenericMediaDeviceEventType.eData)
                            {
                                // For data events without a CCo or connection array, eAny is
                                // always satisfied, so only a match with the denied id keeps them
                                // out.
                                bool isDeniedCall = false;
                                ClTrace.WriteLine("{0} - gEvts[i]._cco = null - methodId = {1}", this._deviceNumber, methodId);

                                if (!string.IsNullOrEmpty(callIdDenied))
                                {
                                    var conn = CGenericCCo.GetActiveConnection(gEvts[i]._cco);
                                    if (conn != null && conn.m_connectionId == callIdDenied)
                                    {
                                        isDeniedCall = true;
                                    }
                                }


                                if (!isDeniedCall
                                    && (connectionState == EConnectionState.eAny ||
                                        connectionState == EConnectionState.eNull))
                                {
                                    if (eventsForApp == null)
                                    {
                                        eventsForApp = new List<CGenericMediaDeviceEvent>();
                                    }
                                    eventsForApp.Add(gEvts[i]);
                                    ClTrace.WriteLine("{0} - (state = {1}, timeout = {2}) - SUCCESS - methodId = {3}", this._deviceNumber, connectionState.ToString(), timeout, methodId);
                                }
                            }
                        }

                        if (eventsForApp == null || eventsForApp.Count == 0)
                        {
                            // Applies the same free-CCo fallback as the first method: when nothing
                            // was accepted, a failed eClearEvent for CurrentCco is added unless
                            // its active connection is the denied call.
                            if (this.IsCurrentCCOFree)
                            {
                                //Only possible when we want a call but no BlindXfer/Conference
                                //so it get's handled more generically: return stored stuff:
                                //required for thunder answer to work.
                                if (gEvts == null || gEvts.Any(e => (e._eventType == EGenericMediaDeviceEventType.eData ||
                                    e._eventType == EGenericMediaDeviceEventType.eClearEvent)))
                                {
                                    bool isDeniedCall = false;
                                    if (!string.IsNullOrEmpty(callIdDenied))
                                    {
                                        var conn = CGenericCCo.GetActiveConnection(CurrentCco);
                                        if (conn != null && conn.m_connectionId == callIdDenied)
                                        {
                                            isDeniedCall = true;
                                        }
                                    }

                                    if (!isDeniedCall)
                                    {
                                        if (eventsForApp == null)
                                        {
                                            eventsForApp = new List<CGenericMediaDeviceEvent>();
                                        }
                                        eventsForApp.Add(new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.eClearEvent, CurrentCco));
                                    }
                                    ClTrace.WriteLine("{0} - (state = {1}, timeout = {2}) - NO SUCCESS clearevent - methodId = {3}", this._deviceNumber, connectionState.ToString(), timeout, methodId);
                                }
                            }
                        }


                        // Both branches leave the loop. The only difference is whether the
                        // consultation event is signalled first.
                        if (eventsForApp != null && eventsForApp.Count > 0)
                        {
                            if (string.IsNullOrEmpty(callIdDenied))
                            {
                                break;
                            }
                            else
                            {
                                // Sets _evtWaitConsultationCallEvent only when a denied id was
                                // given and events are about to be returned. Without a denied id,
                                // that event is left untouched.
                                _evtWaitConsultationCallEvent.Set();
                                break;
                            }
                        }
                    }

                    // Resets the shared wake-up event only when this key's queue is empty, so a
                    // later WaitOne blocks until new events are signalled.
                    if (_queueAnyEvt.Count(this._deviceGuid, methodId) == 0)
                    {
                        this._evtInternalCallEvent.Reset();
                    }
                }//Ende while(true)


                // A non-null list means the loop ended on accepted events.
                if (eventsForApp != null)
                {
                    return eventsForApp.ToArray();
                }
                else if (this.CurrentCco != null)
                {
                    //-> timeout
                    return new CGenericMediaDeviceEvent[]
                    {
                        new CGenericMediaDeviceEvent(false, EGenericMediaDeviceEventType.eData, string.Empty)
                    };
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged by message and turned into a null result.
                ClTrace.WriteLine("Exception (): {0} - methodId = {1}", ex.Message, methodId);
            }
            // null covers both a timeout without CurrentCco and a caught exception.
            return null;
        }
        #endregion

    }
}
