/*
 * Exposes call-control commands for the device of a media room: answer, reject, clear, divert,
 * hold, intrude, conference, consultation, transfer, and outgoing audio and video calls. Each
 * command forwards to _genericMonitor with _deviceNumber and hands back an EError code as an int,
 * and an exception inside the try becomes RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED rather than
 * being thrown. The waiting variants share one sequence: derive _currentWaitEventId from the
 * session id, register it on _queueAnyEvt, issue the command, read events through
 * waitForCallEventInternal and judge the last one, then unregister and clear the key in finally.
 * _currentWaitEventId is a single field that every waiting method here writes. Consultation calls
 * also start a background thread that waits on a key of its own.
 */
using System;
using System.Linq;
using System.Threading;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Context;
using System.Runtime.Remoting;
using TWS_Logger;

namespace Telvirex.TWS.MediaService
{
	public partial class CMediaRoom : MarshalByRefObject, IGenericMediaDeviceInterface
	{
        /// <summary>
        /// Attent un appel
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public int AutoAnswerCallQueued(int timeout)
        {

            string szSession = _currentSessionRoomId;
			
            // A null or empty session id returns -4 before any key is registered, so the finally
            // block never runs with an unset key.
            if (string.IsNullOrEmpty(szSession))
            {
                return (-4);
            }

            // The key is "internal" plus the first five characters of the session id, so
            // "a1b2c3d4" gives "internala1b2c". An id shorter than five characters throws here,
            // outside the try, so the exception reaches the caller and nothing is registered.
            _currentWaitEventId = "internal" + szSession.Substring(0, 5);
			// Registration happens before the try, so the finally block only runs once the key is
			// actually registered.
			_queueAnyEvt.Register (_deviceGuid, _currentWaitEventId);
			try
			{

            CGenericMediaDeviceEvent[] genEvts;

            // UNEXPECTED is what comes back when the wait returns a successful DELIVERED and no
            // alerting incoming call is then answered.
            int iRet = (int)EError.RET_CODE_UNEXPECTED;
            if (_genericMonitor != null)
            {
                // Blocks up to timeout ms for audio-call events on this room's key, targeting the
                // ALERTING state. Only the last element of the returned array is inspected below.
                genEvts = waitForCallEventInternal((int)EClass.cdAudioCall, EConnectionState.CTI_CONNECTION_STATE_ALERTING, timeout, _currentWaitEventId, "");
                // Because && binds tighter than ||, this reads as: a null array, or a last event
                // of type DELIVERED that failed, means no call was found. A successful DELIVERED
                // leaves iRet untouched, and an empty array matches neither this test nor the
                // next.
                if (genEvts == null || (genEvts.Length > 0) && genEvts[genEvts.Length - 1] != null && !genEvts[genEvts.Length - 1]._success && genEvts[genEvts.Length - 1]._eventType == EGenericMediaDeviceEventType.CTI_EVENT_DELIVERED)
                {
                    iRet = (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_NOTFOUND;
                }
                // Any last event of a type other than DELIVERED means the call took another course
                // than the one awaited.
                if ((genEvts != null) && (genEvts.Length > 0) && (genEvts[genEvts.Length - 1] != null) && (genEvts[genEvts.Length - 1]._eventType != EGenericMediaDeviceEventType.CTI_EVENT_DELIVERED))
                {
                    iRet = (int)EError.RET_CODE_MEDIADEVICE_SCENARIO_CHANGED;
                }

                // The answer step runs whatever the event result was, and its return value
                // replaces the code set above. For example, SCENARIO_CHANGED followed by a
                // successful AnswerCall returns NO_ERROR. It requires the current CCo to be
                // ALERTING and the direction to be incoming.
                if (CGenericCCo.GetState(CurrentCco) == ECCoState.ECCoSTATE_ALERTING && this._currentDir == EConnectionDirection.CTI_CONNECTION_DIR_IN)
                {
                    TWS_Logger.ClTrace.WriteLine("(dev={0}, timeout={1}) AnswerCall", _deviceNumber, timeout);
                    iRet = _genericMonitor.AnswerCall(CGenericCCo.GetActiveConnectionId(CurrentCco), _deviceNumber);
                }

            }
            else
            {
                // Returning from inside the try still lets the finally block unregister the key.
                return (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;
            }

            // Both exits return iRet unchanged; the branch only chooses the trace wording, with
            // the "end(" prefix written on success.
            if (iRet != (int)EError.RET_CODE_NO_ERROR)
            {
                
                TWS_Logger.ClTrace.WriteLine("(dev={0}, timeout={1}) - return = {2}", _deviceNumber, timeout, ((EError)iRet).ToString());
                return iRet;

            }
            
              TWS_Logger.ClTrace.WriteLine("end(dev={0}, timeout={1}) - return = {2}", _deviceNumber, timeout, ((EError)iRet).ToString());
            
            return iRet;
			}

			catch (Exception exc)
			{
				TWS_Logger.ClTrace.WriteLine("Exception (timeout={1}): {0}", exc.Message, timeout);
				// Any exception during the wait or the answer is reported as CALL_FAILED, and the
				// finally block still unregisters the key.
				return (int) EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
			}
			finally
			{
				// The key is unregistered and cleared on every return, so no event queued for this
				// wait is left for the next one.
				_queueAnyEvt.Unregister (_deviceGuid, _currentWaitEventId);
				_currentWaitEventId = string.Empty;
			}
        }
        /// <summary>
        /// Ecoute si le device est contacté par IRLine pour "rejeter" l'appel entrant.
        /// </summary>
        /// <returns></returns>
        public int RejectOfferingCallActive()
        {
            // Every path through the try assigns iRet, so this initial value is never returned.
            int iRet = (int)EError.RET_CODE_OBJECT_NOT_FOUND;

            try
            {
                // Rejects whichever connection is active on CurrentCco; RejectOfferingCall below
                // does the same for a call id supplied by the caller.
                if (_genericMonitor != null)
                    iRet = _genericMonitor.RejectOfferingCall(CGenericCCo.GetActiveConnectionId(CurrentCco), _deviceNumber);
                else
                    iRet = (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;

                TWS_Logger.ClTrace.WriteLine("(dev={0}) - return = {1}", _deviceNumber, ((EError)iRet).ToString());

            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception (): {0}", exc.Message);
                iRet = (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }

            return iRet;
        }

        /// <summary>
        /// Ecoute si le device est contacté par IRLine pour "rejeter" l'appel entrant.
        /// </summary>
        /// <returns></returns>
        public int RejectOfferingCall(string szCall)
        {
            int iRet = (int)EError.RET_CODE_OBJECT_NOT_FOUND;

            try
            {
                // Same flow as RejectOfferingCallActive, except that szCall is passed through
                // unchanged instead of being looked up on the current CCo.
                if (_genericMonitor != null)
                    iRet = _genericMonitor.RejectOfferingCall(szCall, _deviceNumber);
                else
                    iRet = (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;

                TWS_Logger.ClTrace.WriteLine("(dev={0}) - return = {1}", _deviceNumber, ((EError)iRet).ToString());

            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception (): {0}", exc.Message);
                iRet = (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }

            return iRet;
        }
        /// <summary>
        /// Clear la communication active du device.
        /// </summary>
        /// <returns></returns>
        public int ClearConnectionActive(bool isVideoCall=false)
        {
            // iRet keeps OBJECT_NOT_FOUND only on the video path, when _currentVideoCco has no
            // active connection.
            int iRet = (int)EError.RET_CODE_OBJECT_NOT_FOUND;
            CGenericConnection conn = null;

            try
            {
                // On the video path, a video-only call is cleared through the active connection of
                // _currentVideoCco. When audio and video share one call, StopVideoOnCall is used
                // instead of clearing a connection.
                if (isVideoCall)
                {
                    if (!IsAudioAndVideoCall)
                    {
                        conn = CGenericCCo.GetActiveConnection(this._currentVideoCco);
                        if (conn != null)
                        {
                            // _genericMonitor is not checked for null on either path; a null
                            // monitor raises an exception that the catch turns into CALL_FAILED.
                            iRet = _genericMonitor.ClearConnection(conn.m_connectionId, _deviceNumber);
                        }
                    }
                    else
                    {
                        iRet = StopVideoOnCall();
                    }
                }
                else
                {
                    conn = CGenericCCo.GetActiveConnection(GetCurrentCco());
                    if (conn != null)
                    {
                        iRet = _genericMonitor.ClearConnection(conn.m_connectionId, _deviceNumber);
                    }
                    else
                    {
                        // On this path GENERIC_MONITOR_IS_NULL is the code for "no active
                        // connection on the current CCo", since a null monitor ends in the catch
                        // instead.
                        iRet = (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;
                    }
                }

                TWS_Logger.ClTrace.WriteLine("video={0} - (dev={1}) - return = {2}", isVideoCall, _deviceNumber, ((EError)iRet).ToString());
            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}", exc.Message);
                iRet = (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }

            return iRet;
        }


        /// <summary>
        /// Clear la communication active du device.
        /// </summary>
        /// <returns></returns>
        public int ClearConnectionActive()
        {
            // A call with no arguments binds to this overload rather than to
            // ClearConnectionActive(bool isVideoCall = false), because C# prefers the candidate
            // that needs no default values. Its behaviour matches the audio path of that overload.
            int iRet = (int)EError.RET_CODE_OBJECT_NOT_FOUND;

            try
            {                
                CGenericConnection conn = CGenericCCo.GetActiveConnection(GetCurrentCco());

                // As in the audio path above, a missing active connection gives
                // GENERIC_MONITOR_IS_NULL, and a null monitor ends in the catch with CALL_FAILED.
                if (conn != null)
                {
                    iRet = _genericMonitor.ClearConnection(conn.m_connectionId, _deviceNumber);

                }
                else
                {
                    iRet = (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;
                }

                TWS_Logger.ClTrace.WriteLine("(dev={0}) - return = {1}", _deviceNumber, ((EError)iRet).ToString());
            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}", exc.Message);
                iRet = (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }

            return iRet;
        }

        /// <summary>
        /// Permet d'accepter l'appel provenant du numéro initial et secondaire.
        /// </summary>
        /// <param name="from">Numéro du participant qui lance l'appel</param>
        /// <param name="from2">Numéro secondaire du participant qui lance l'appel (SDA ou numéro du device)</param>
        /// <returns></returns>
        public int AcceptCallFrom(string from, string from2)
        {
            // Nothing is sent to the monitor here. The two numbers are only stored on AcceptFrom
            // and AcceptFrom2, and only when a monitor exists; with a null monitor the earlier
            // values stay in place.
            int iRet = (int)EError.RET_CODE_OBJECT_NOT_FOUND;

            try
            {
                if (_genericMonitor != null)
                {
                    this.AcceptFrom = from;
                    this.AcceptFrom2 = from2;
                    iRet = (int)EError.RET_CODE_NO_ERROR;
                }
                else
                {
                    iRet = (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;
                }
                
                TWS_Logger.ClTrace.WriteLine("(dev={0}, fromParam={1}, from2Param={2}) - return = {3}", _deviceNumber, from, from2, ((EError)iRet).ToString());            

            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception (from={1}, from2={2}): {0}", exc.Message, from, from2);
                iRet = (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }

            return iRet;
        }


        /// <summary>
        /// ClearConnection.
        /// </summary>
        /// <param name="c">made callid</param>
        /// <returns>int iRet</returns>
        public int ClearConnection(string c)
        {
            // c is handed to the monitor as given, with no lookup on the current CCo, so the
            // caller must supply a connection id the monitor knows.
            int iRet = (int)EError.RET_CODE_OBJECT_NOT_FOUND;

            try
            {
                if (_genericMonitor != null)
                    iRet = _genericMonitor.ClearConnection(c, _deviceNumber);
                else
                    iRet = (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;

                TWS_Logger.ClTrace.WriteLine("(dev={0}, szcall={1}) - return = {2}", _deviceNumber, c, ((EError)iRet).ToString());             


            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception ({1}): {0}", exc.Message,c);
                return (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }


            return iRet;
        }

        /// <summary>
        /// Permet d'ajouter le device au call actif
        /// </summary>
        /// <returns></returns>
        public int ConferenceCallActive()
        {
            int iRet = (int)EError.RET_CODE_OBJECT_NOT_FOUND;

            try
            {
                if (_genericMonitor != null)
                {
                    // For these two _pbxType values, the calling thread is blocked for
                    // FreeBookingDeviceTimeOut before the conference request is sent; other types
                    // conference at once.
                    if (_pbxType == EPbxType.E_AVAYA_INAS_MCCS_MEDIA || _pbxType == EPbxType.E_AVAYA_INAS_MCCS_MEDIA_12_05)
                    {
                        System.Threading.Thread.Sleep(FreeBookingDeviceTimeOut);
                    }
                    iRet = _genericMonitor.ConferenceCallActive(_deviceNumber);
                }
                else
                    iRet = (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;

                TWS_Logger.ClTrace.WriteLine("(dev={0}) - return = {1}", _deviceNumber, ((EError)iRet).ToString());

            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception (): {0}", exc.Message);
                iRet = (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }

            return iRet;

        }


        /// <summary>
        /// Permet de faire une consultation sur le device.
        /// </summary>
        /// <returns></returns>
        public int ConsultationCallActive(string szTo)
        {
            string szLastMadeCallId   = "";

            int iRet = (int)EError.RET_CODE_OBJECT_NOT_FOUND;
            try
            {
                // The number is normalized for the domain before any check, so the call and the
                // trace use the normalized form. If normalization throws, the catch logs the raw
                // number.
                szTo = CContext.Controllers.DialingPlan.NormalizeNumberFromCallerToPbx(_domainGuid, szTo);

                // The last device action is set to false even when the consultation is then
                // refused for lack of a call. The waiting variants set it only after
                // MakeCallWithID succeeds.
                SetLastDeviceAction(false);

                if (_genericMonitor != null)
                {
                    // A consultation needs an existing call: CCoState not NULL and a current CCo
                    // with at least one connection. Otherwise the NOT_IDLE code is returned and no
                    // thread is started.
                    if ((CCoState != ECCoState.ECCoSTATE_NULL) && _currentCco != null && _currentCco.m_Connections != null && _currentCco.m_Connections.Length > 0)
                    {
                        // The reset and the capture of the active connection id both come before
                        // MakeCallWithID. szLastMadeCallId therefore holds the id of the call
                        // consulted from, not the new call, and the watcher thread compares
                        // against it.
                        this._evtWaitConsultationCallEvent.Reset();
                        szLastMadeCallId = CGenericCCo.GetActiveConnectionId(CurrentCco);

                        iRet = _genericMonitor.MakeCallWithID(_deviceNumber, szTo, _currentSessionRoomId);
                        // The watcher thread starts whatever MakeCallWithID returned, waits up to
                        // 30 s on its own key, and is not joined, so this method returns without
                        // waiting for it.
                        Thread trdWaitEvent = new Thread(ConsultationCallWaitEventThread);
                        trdWaitEvent.Start(szLastMadeCallId);
                    }
                    else
                    {
                        iRet = (int)EError.RET_CODE_ALCATEL_TR_DEVICE_CALL_NOT_IDLE;
                    }
                }
                else
                    iRet = (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;

                TWS_Logger.ClTrace.WriteLine("(dev={0}, {1}) - return = {2}", _deviceNumber, szTo, ((EError)iRet).ToString());

            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception ({1}): {0}", exc.Message, szTo);
                iRet = (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }
            
            return iRet;
        }



        /// <summary>
        /// Permet de faire une consultation et d'attendre l'evenement INTIATED ou DELIVERED en retour.
        /// </summary>
        /// <param name="szTo">Numero vers lequel ont veut appeler</param>
        /// <param name="TimeOut">Timeout de trace attente du INIATED ou du DELIVERED</param>
        /// <returns></returns>
        public int ConsultationCallActiveAndWaitForDelivered(string szTo, int TimeOut)
        {
            string szLastMadeCallId = "";

            int iRet = (int)EError.RET_CODE_UNEXPECTED;

            string szSession = _currentSessionRoomId;
			if (string.IsNullOrEmpty(szSession))
			{
				return (-4);
			}

            // As in AutoAnswerCallQueued, the session id must be non-empty (else -4) and at least
            // five characters long, and the key is registered before the try.
            _currentWaitEventId = "internal" + szSession.Substring(0, 5);
			_queueAnyEvt.Register (_deviceGuid, _currentWaitEventId);
            try
            {
                szTo = CContext.Controllers.DialingPlan.NormalizeNumberFromCallerToPbx(_domainGuid, szTo);

                if (_genericMonitor != null)
                {
                    if ((CCoState != ECCoState.ECCoSTATE_NULL) && _currentCco != null && _currentCco.m_Connections != null && _currentCco.m_Connections.Length > 0)
                    {
                        // Same preparation as ConsultationCallActive: the consulted call's id is
                        // captured before the new call is placed, and the watcher thread is
                        // started.
                        this._evtWaitConsultationCallEvent.Reset();
                        szLastMadeCallId = CGenericCCo.GetActiveConnectionId(CurrentCco);
                        iRet = _genericMonitor.MakeCallWithID(_deviceNumber, szTo,_currentSessionRoomId);
                        Thread trdWaitEvent = new Thread(ConsultationCallWaitEventThread);
                        trdWaitEvent.Start(szLastMadeCallId);
                    }
                    else
                    {
                        iRet = (int)EError.RET_CODE_ALCATEL_TR_DEVICE_CALL_NOT_IDLE;
                    }



                }
                else
                    iRet = (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;

                // A refused call returns here with no wait, and the finally block still
                // unregisters the key. If a call existed, the watcher thread is already running by
                // then.
                if (iRet != (int)EError.RET_CODE_NO_ERROR)
                    return iRet;

                // Set only after the consultation call is accepted.
                SetLastDeviceAction(false);


                // ALERTING is the state passed to each event wait. szLastMadeCallId lets the loop
                // tell the consulted call apart from the new one.
                iRet = WaitConsultationCallEventEstablishedOrDelivered(EConnectionState.CTI_CONNECTION_STATE_ALERTING, szTo, TimeOut, szLastMadeCallId);

                TWS_Logger.ClTrace.WriteLine("({0}) - return = {1}", szTo, ((EError)iRet).ToString());


                return iRet;
            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception ({1}): {0}", exc.Message, szTo);
                iRet = (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }
            finally
            {
				_queueAnyEvt.Unregister (_deviceGuid, _currentWaitEventId);
				_currentWaitEventId = string.Empty;
            }

            // Reached only after an exception, because every path that completes the try returns
            // from inside it.
            return iRet;
        }

        private void ConsultationCallWaitEventThread(object obj)
        {
            // The watcher uses its own key: "consultationCall" plus the first five characters of
            // the session id, or five characters of a fresh GUID when the id is null. Its events
            // therefore stay apart from _currentWaitEventId. A non-null id shorter than five
            // characters throws here, before the try.
            string keyCons = "consultationCall" + (_currentSessionRoomId == null ? Guid.NewGuid().ToString().Substring(0, 5) : _currentSessionRoomId.Substring(0, 5));
            _queueAnyEvt.Register(_deviceGuid, keyCons);
            try
            {
                // Waits up to 30000 ms for audio-call events, with obj being the connection id
                // captured before the consultation call. Failures are logged, and the finally
                // block unregisters the key.
                waitForConsultationCallEventInternal((int)EClass.cdAudioCall, 30000, keyCons, (string)obj);
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
            finally
            {
                _queueAnyEvt.Unregister(_deviceGuid, keyCons);
            }
        }

        /// <summary>
        /// Loops until the consultation is settled or TimeOut ms have passed. Each pass waits for
        /// events on _currentWaitEventId, then judges both the last event and the connections on
        /// CurrentCco. cond stops the loop. iRet keeps any code a pass set, because no later pass
        /// resets it to NO_ERROR. If no pass sets a code, the result is NO_ERROR even when time
        /// runs out.
        /// </summary>
        private int WaitConsultationCallEventEstablishedOrDelivered(EConnectionState state, string szTo, int TimeOut, string lastCallId)
        {
            int iRet = (int)EError.RET_CODE_NO_ERROR;
            CGenericMediaDeviceEvent[] genEvts;
            bool cond = false;
            DateTime now = DateTime.Now;
            DateTime now2 = DateTime.Now;
            TimeSpan t = now2 - now;
            // The first pass runs because elapsed time starts near zero.
            while ((t.TotalMilliseconds <= TimeOut) && (!cond))
            {
                string conId;

                conId = "";
                // Each wait gets only the time left. With TimeOut 5000 and 1200 ms elapsed, the
                // wait is 3800 ms. Convert.ToInt32 rounds, so 4999.6 ms elapsed gives a 0 ms wait
                // on the final pass.
                genEvts = waitForCallEventInternal((int)EClass.cdAudioCall, state, TimeOut - System.Convert.ToInt32(t.TotalMilliseconds), _currentWaitEventId, "");
                // conId is read after each wait, so it is the active connection id at that moment
                // and is compared with lastCallId below.
                conId = CGenericCCo.GetActiveConnectionId(CurrentCco);

                if (genEvts != null && genEvts.Length > 0 && genEvts[genEvts.Length - 1] != null)
                    TWS_Logger.ClTrace.WriteLine("({0}) - evtType = {1} - success = {2}", szTo, genEvts[genEvts.Length - 1]._eventType, genEvts[genEvts.Length - 1]._success);
                else
                    TWS_Logger.ClTrace.WriteLine("({0}) - genEvts null or .length = 0", szTo);

                if (genEvts != null && genEvts.Length > 0 && genEvts[genEvts.Length - 1] != null && genEvts[genEvts.Length - 1]._cco != null && genEvts[genEvts.Length - 1]._cco.m_Connections != null && genEvts[genEvts.Length - 1]._cco.m_Connections.Length > 0)
                {
                    TWS_Logger.ClTrace.WriteLine("({0}) - cco state = {1} - cco Type = {2} - conn state = {3}", szTo, genEvts[genEvts.Length - 1]._cco.m_ccoState.ToString(), genEvts[genEvts.Length - 1]._cco.m_ccoType, genEvts[genEvts.Length - 1]._cco.m_Connections[genEvts[genEvts.Length - 1]._cco.m_Connections.Length - 1].m_currentState.ToString());
                }


                // Success needs a successful DELIVERED whose CCo counts at least two connections;
                // a CCo with one connection keeps the loop going.
                if ((genEvts != null) && (genEvts.Length > 0) && (genEvts[genEvts.Length - 1] != null) && genEvts[genEvts.Length - 1]._success && (genEvts[genEvts.Length - 1]._eventType == EGenericMediaDeviceEventType.CTI_EVENT_DELIVERED) && (CGenericCCo.CountConnections(genEvts[genEvts.Length - 1]._cco) >= 2))
                {
                    cond = true;
                }

                // A null array or a failed DELIVERED marks CALL_NOTFOUND without stopping the
                // loop, so the next pass waits again with less time left.
                if ((genEvts == null) || ((genEvts.Length > 0) && genEvts[genEvts.Length - 1] != null && !genEvts[genEvts.Length - 1]._success && genEvts[genEvts.Length - 1]._eventType == EGenericMediaDeviceEventType.CTI_EVENT_DELIVERED))
                {
                    iRet = (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_NOTFOUND;
                }

                if ((genEvts != null) && (genEvts.Length > 0) 
                    && (genEvts[genEvts.Length - 1] != null) 
                    && genEvts[genEvts.Length - 1]._eventType != EGenericMediaDeviceEventType.CTI_EVENT_DELIVERED)
                {
                    // A non-DELIVERED event ends the wait with SCENARIO_CHANGED only when CCoState
                    // is NULL and the active id differs from lastCallId. If the active id still
                    // equals lastCallId, the loop continues.
                    if (CCoState == ECCoState.ECCoSTATE_NULL && (CGenericCCo.GetActiveConnectionId(CurrentCco) != lastCallId))
                    {
                        iRet = (int)EError.RET_CODE_MEDIADEVICE_SCENARIO_CHANGED;
                        cond = true;
                    }
                    else if (conId == lastCallId)
                    {                        
                        cond = false;
                    }

                }
                // En multi client, on n'est pas sur que le premier Cco reçu soit celui realtif à notre appel
                // En effet en multi client Alcatel envoie en premier le cco de l'appel du client attaqué
                if (CurrentCco != null && CurrentCco.m_Connections != null && CurrentCco.m_Connections.Length >= 2)
                {
                    // Only indexes 1 and then 0 are inspected, so connections past the second are
                    // ignored. A HELD connection whose id is not lastCallId ends the wait.
                    // Otherwise, because && binds tighter than ||, a matching id equal to
                    // lastCallId, or an ALERTING connection with reason NEW_CALL, resets cond to
                    // false. That reset can undo a success set earlier in the same pass.
                    for (int i = 1; i >= 0; i--)
                    {
                        // Si l'autre connection est à l'état HELD et que son id est différent de l'id de l'appel passé en paramètre
                        if (CurrentCco.m_Connections[i] != null && CurrentCco.m_Connections[i].m_currentState == EConnectionState.CTI_CONNECTION_STATE_HELD && CurrentCco.m_Connections[i].m_connectionId != lastCallId)
                        {
                            cond = true;
                            iRet = (int)EError.RET_CODE_MEDIADEVICE_SCENARIO_CHANGED_IN_CONSULTATION;
                            break;
                            // Si la connection sur laquelle nous avons passé l'appel est dans le cco, l'état n'est pas delivered, encore un fois on n'est pas sur que la reception du delivered ne précède pas celle de l'initiated
                        }
                        else if (conId == CurrentCco.m_Connections[i].m_connectionId && CurrentCco.m_Connections[i].m_connectionId == lastCallId
                                || (CurrentCco.m_Connections[i].m_currentState == EConnectionState.CTI_CONNECTION_STATE_ALERTING &&
                                  CurrentCco.m_Connections[i].m_currentReason == EStateReason.CTI_CONNECTION_REASON_NEW_CALL))
                        // On accepte car multi client IGW parfois call client de replie puis client attaque
                        {
                            cond = false;
                        }
                    }
                }
                else if (CurrentCco != null && CurrentCco.m_Connections != null && CurrentCco.m_Connections.Length == 1 
                    && CurrentCco.m_Connections[0] != null 
                    && (conId == CurrentCco.m_Connections[0].m_connectionId)
                    && (CurrentCco.m_Connections[0].m_connectionId != lastCallId))
                {
                    // Si la seule connection que nous avons est à l'état ALERTING ou ESTABLISHED
                    if (CurrentCco.m_Connections[0].m_currentState == EConnectionState.CTI_CONNECTION_STATE_ALERTING ||
                        CurrentCco.m_Connections[0].m_currentState == EConnectionState.CTI_CONNECTION_STATE_ESTABLISHED)
                    {
                        // With a single connection that is the active one but not lastCallId, an
                        // ALERTING or ESTABLISHED state ends the wait with
                        // SCENARIO_CHANGED_IN_CONSULTATION.
                        cond = true;
                        iRet = (int)EError.RET_CODE_MEDIADEVICE_SCENARIO_CHANGED_IN_CONSULTATION;
                    }
                }
                // Elapsed time is measured from the start of the method, not per pass, so the
                // total wait is bounded by TimeOut.
                now2 = DateTime.Now;
                t = now2 - now;
            }
            return iRet;
        }

        /// <summary>
        /// Permet de faire une consultation et d'attendre l'evenement INTIATED ou CONNECTED en retour.
        /// </summary>
        /// <param name="szTo">Numero vers lequel ont veut appeler</param>
        /// <param name="TimeOut">Timeout de trace attente du INIATED ou du CONNECTED</param>
        /// <returns></returns>
        public int ConsultationCallActiveAndWaitForEstablished(string szTo, int TimeOut)
        {
            string szLastMadeCallId = "";

            int iRet = (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;

            string szSession = _currentSessionRoomId;
			if (string.IsNullOrEmpty(szSession))
			{
				return (-4);
			}
            // Same session id rules as the other waiting methods: empty gives -4, and fewer than
            // five characters throws before registration.
            _currentWaitEventId = "internal" + szSession.Substring(0, 5);
			_queueAnyEvt.Register (_deviceGuid, _currentWaitEventId);
            try
            {
                szTo = CContext.Controllers.DialingPlan.NormalizeNumberFromCallerToPbx(_domainGuid, szTo);

                if (_genericMonitor != null)
                {
                    if ((CCoState != ECCoState.ECCoSTATE_NULL) && _currentCco != null && _currentCco.m_Connections != null && _currentCco.m_Connections.Length > 0)
                    {
                        this._evtWaitConsultationCallEvent.Reset();
                        szLastMadeCallId = CGenericCCo.GetActiveConnectionId(CurrentCco);
                        iRet = _genericMonitor.MakeCallWithID(_deviceNumber, szTo, _currentSessionRoomId);
                        Thread trdWaitEvent = new Thread(ConsultationCallWaitEventThread);
                        trdWaitEvent.Start(szLastMadeCallId);

                    }
                    else
                    {
                        iRet = (int)EError.RET_CODE_ALCATEL_TR_DEVICE_CALL_NOT_IDLE;
                    }
                }
                else
                    iRet = (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;

                // A refused call returns at once, and the finally block still unregisters the key.
                if (iRet != (int)EError.RET_CODE_NO_ERROR)
                    return iRet;

                SetLastDeviceAction(false);


                // Differs from the DELIVERED variant only in passing ESTABLISHED to each event
                // wait. The shared loop still ends on a successful DELIVERED with two connections.
                iRet = WaitConsultationCallEventEstablishedOrDelivered(EConnectionState.CTI_CONNECTION_STATE_ESTABLISHED, szTo, TimeOut, szLastMadeCallId);

                TWS_Logger.ClTrace.WriteLine("({0}) - return = {1}", szTo, ((EError)iRet).ToString());            

                return iRet;
            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception ({1}): {0}", exc.Message, szTo);
                iRet = (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }
            finally
            {
				_queueAnyEvt.Unregister (_deviceGuid, _currentWaitEventId);
				_currentWaitEventId = string.Empty;
            }

            // Reached only after an exception; the other paths return from inside the try.
            return iRet;
        }
        /// <summary>
        /// Permet de se diriger un appel 
        /// </summary>
        /// <param name="szCall">Appel concerné par le divert</param>
        /// <param name="szTo">Numero vers lequel l'appel va etre dirigé</param>
        /// <returns></returns>
        public int DivertCall(string szCall, string szTo)
        {

            try
            {
                // The target is normalized for the domain, while szCall is passed to the monitor
                // as given.
                szTo = CContext.Controllers.DialingPlan.NormalizeNumberFromCallerToPbx(_domainGuid, szTo);

                if (_genericMonitor != null)
                    return _genericMonitor.DivertCall(szCall, _deviceNumber, szTo);
                else
                    return (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;
            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception (szCall={1}, szTo={2}): {0}", exc.Message, szCall, szTo);
                return (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }

        }

        /// <summary>
        /// Permet de diriger l'appel courant (notre seul appel).
        /// </summary>
        /// <returns></returns>
        public int DivertCallActive(string szTo)
        {
            try
            {
                szTo = CContext.Controllers.DialingPlan.NormalizeNumberFromCallerToPbx(_domainGuid, szTo);

                // Diverts the active connection of CurrentCco; DivertCallQueued below has exactly
                // the same body.
                if (_genericMonitor != null)
                    return _genericMonitor.DivertCall(CGenericCCo.GetActiveConnectionId(CurrentCco), _deviceNumber, szTo);
                else
                    return (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;
            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception ({1}): {0}", exc.Message, szTo);
                return (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }
        }

        /// <summary>
        /// Permet de diriger l'appel courant (notre seul appel).
        /// </summary>
        /// <returns></returns>
        public int DivertCallQueued(string szTo)
        {
            try
            {
                szTo = CContext.Controllers.DialingPlan.NormalizeNumberFromCallerToPbx(_domainGuid, szTo);

                // Same steps as DivertCallActive: the normalized target and the active connection
                // id of CurrentCco.
                if (_genericMonitor != null)
                    return _genericMonitor.DivertCall(CGenericCCo.GetActiveConnectionId(CurrentCco), _deviceNumber, szTo);
                else
                    return (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;
            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception ({1}): {0}", exc.Message,szTo);
                return (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }
        }

        /// <summary>
        /// Permet de mettre en attente l'appel en cours sur le device.
        /// </summary>
        public int HoldCallActive()
        {
            try
            {
                // Holds the active connection of CurrentCco; HoldCall below takes the call id from
                // the caller instead.
                if (_genericMonitor != null)
                    return _genericMonitor.HoldCall(CGenericCCo.GetActiveConnectionId(CurrentCco), _deviceNumber);
                else
                    return (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;

            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}", exc.Message);
                return (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }
        }


        /// <summary>
        /// Permet de mettre en attente l'appel en cours sur le device.
        /// </summary>
        /// <param name="szCall">Call ID RTC</param>
        public int HoldCall(string szCall)
        {
            try
            {
                if (_genericMonitor != null)
                    return _genericMonitor.HoldCall(szCall, _deviceNumber);
                else
                    return (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;

            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}", exc.Message);
                return (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }
        }


        /// <summary>
        /// Permet de s'inserer dans le call actif.
        /// </summary>
        /// <returns></returns>
        public int IntrudeConnectionActive()
        {
            try
            {
                // The last device action is set to false before the intrusion, even when the
                // monitor turns out to be null.
                SetLastDeviceAction(false);

                if (_genericMonitor != null)
                    return _genericMonitor.IntrudeConnection(CGenericCCo.GetActiveConnectionId(CurrentCco), _deviceNumber);
                else
                    return (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;

            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}", exc.Message);
                return (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }

        }

        /// <summary>
        /// Permet de s'inserer dans le call actif.
        /// </summary>
        /// <returns></returns>
        public int IntrudeConnectionActiveWaitForEstablished()
        {
            string szSession = _currentSessionRoomId;
			if (string.IsNullOrEmpty(szSession))
			{
				return (-4);
			}
            // Same session id rules as the other waiting methods: empty gives -4, and fewer than
            // five characters throws before registration.
            _currentWaitEventId = "internal" + szSession.Substring(0, 5);
			_queueAnyEvt.Register (_deviceGuid, _currentWaitEventId);
            try
            {

                CGenericMediaDeviceEvent[] genEvts;
                int iRet = (int)EError.RET_CODE_UNEXPECTED;

                if (_genericMonitor != null)
                {

                    iRet = _genericMonitor.IntrudeConnection(CGenericCCo.GetActiveConnectionId(CurrentCco), _deviceNumber);

                }
                else
                    return (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;


                if (iRet != (int)EError.RET_CODE_NO_ERROR)
                    return iRet;

                // Set only after the intrusion is accepted.
                SetLastDeviceAction(false);
                // Unlike the other waiting methods, this event wait is fixed at 500 ms.
                genEvts = waitForCallEventInternal((int)EClass.cdAudioCall, EConnectionState.CTI_CONNECTION_STATE_ESTABLISHED, 500, _currentWaitEventId, "");

                // Same classification as AutoAnswerCallQueued. A successful DELIVERED or an empty
                // array leaves NO_ERROR from the intrusion.
                if (genEvts == null || (genEvts.Length > 0) && genEvts[genEvts.Length - 1] != null && !genEvts[genEvts.Length - 1]._success && genEvts[genEvts.Length - 1]._eventType == EGenericMediaDeviceEventType.CTI_EVENT_DELIVERED)
                {
                    iRet = (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_NOTFOUND;
                }
                if ((genEvts != null) && (genEvts.Length > 0) && (genEvts[genEvts.Length - 1] != null) && ((genEvts[genEvts.Length - 1]._eventType != EGenericMediaDeviceEventType.CTI_EVENT_DELIVERED)))
                {
                    iRet = (int)EError.RET_CODE_MEDIADEVICE_SCENARIO_CHANGED;
                }
                return iRet;
            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}", exc.Message);
                return (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }
            finally
            {
				_queueAnyEvt.Unregister (_deviceGuid, _currentWaitEventId);
				_currentWaitEventId = string.Empty;
            }

        }

        /// <summary>
        /// Permet de s'inserer dans le call actif.
        /// </summary>
        /// <returns></returns>
        public int ListenConnectionActive()
        {
            try
            {
                SetLastDeviceAction(false);

                // The monitor is never contacted; after the last device action is set to false,
                // the command is refused with OPERATION_FORBIDDEN.
                return (int)EError.RET_CODE_OPERATION_FORBIDDEN;

            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}", exc.Message);
                return (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }

        }

        /// <summary>
        /// Permet de s'inserer dans le call actif.
        /// </summary>
        /// <returns></returns>
        public int ListenConnectionActiveWaitForEstablished()
        {

            try
            {
                SetLastDeviceAction(false);

                // With a monitor present the result is UNEXPECTED, and the monitor is not called.
                if (_genericMonitor != null)
                    return (int)EError.RET_CODE_UNEXPECTED;
                else
                    return (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;


            }
            catch (Exception exc)
            {
                CLogger.Error(exc);
                return (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }
        }

        /// <summary>
        /// Permet de s'inserer dans le call actif.
        /// </summary>
        /// <returns></returns>
        public int TransferCall(string szCall, string device, string szHeldCall, string heldDevice)
        {
            try
            {
                // All four values are handed to the monitor unchanged, with no number
                // normalization.
                if (_genericMonitor != null)
                    return _genericMonitor.TransferCall(szCall, device, szHeldCall, heldDevice);
                else
                    return (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;
            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}", exc.Message);
                return (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }
        }

        /// <summary>
        /// Permet de transferer le call actif vers info voice.
        /// </summary>
        /// <returns></returns>
        public int TransferCallActive(string szTo)
        {
            try
            {
                // szTo reaches the monitor as given, without the dialing-plan normalization that
                // the divert commands apply, and no device number is passed.
                if (_genericMonitor != null)
                    return _genericMonitor.TransferCallActive(szTo);
                else
                    return (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;
            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}", exc.Message);
                return (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }
        }


        /// <summary>
        /// Permet de passer un appel
        /// </summary>\
        /// <param name="szTo">Numéro à joindre</param>
        public int MakeCallNoWait(string szTo)
        {
            int iRet = (int)EError.RET_CODE_NO_ERROR;
            try
            {

                // Three gates, checked in order with short-circuit: the current CCO is free, its
                // state is NULL, and CJustOneThingAtTheMoment.Start with "MakeCallNoWait" and 700
                // accepts. Start is tried only when the first two pass. If any gate fails,
                // NO_ERROR is returned and no call is placed.
                if ((this.IsCurrentCCOFree) && (CCoState == ECCoState.ECCoSTATE_NULL) && CJustOneThingAtTheMoment.Start("MakeCallNoWait", 700))
                {
                    szTo = CContext.Controllers.DialingPlan.NormalizeNumberFromCallerToPbx(_domainGuid, szTo);

                    SetLastDeviceAction(false);


                    // The dialled number is the normalized one passed through
                    // GetNumberWithByPassCode, and the session room id goes with the request.
                    if (_genericMonitor != null)
                        iRet = _genericMonitor.MakeCallWithID(_deviceNumber, GetNumberWithByPassCode(szTo),_currentSessionRoomId);
                    else
                        iRet = (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;


                    // A negative result on a booked device sets the last device action back to
                    // true, reversing the false set just before the call.
                    if ((iRet < 0)&&(IsDeviceBooked == true))
                    {
                        SetLastDeviceAction(true);
                    }
                
                }
            }
            catch (Exception exc)
            {
              // GetNumberWithByPassCode runs again for the trace, on szTo as normalized if
              // normalization had completed.
              TWS_Logger.ClTrace.WriteLine("Exception ({1}): {0}", exc.Message, GetNumberWithByPassCode(szTo));
              iRet = (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }


            return (iRet);
        }


        /// <summary>
        /// Permet de passer un appel video
        /// </summary>\
        /// <param name="szTo">Numéro à joindre</param>
        /// <param name="type">Type du pollcom (multicast unicast)</param>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public int MakeCallVideo(string szTo, EMediaType type, string ipAddress)
        {
            int iRet = (int)EError.RET_CODE_NO_ERROR;
            try
            {
                // A video call is placed only when no video work is in progress; otherwise
                // NO_ERROR is returned and nothing happens.
                if (_currentVideoWork == TWS_Constants.EDeviceWorkType.E_DIR_UNDEFINED)
                {
                    SetLastDeviceAction(false);

                    // When the room already carries an audio-and-video call, video is added to it
                    // with AddVideoOnCall, and type and ipAddress are not used.
                    if (!this.IsAudioAndVideoCall)
                    {
                        if (_genericMonitor != null)
                            iRet = _genericMonitor.MakeCallVideo(_deviceNumber, szTo, type, ipAddress, _currentSessionRoomId);
                        else
                            return (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;
                    }
                    else
                    {
                        iRet = this.AddVideoOnCall();
                    }
                    // AcceptVideoFrom records szTo as given, not normalized, and only on success.
                    // A null monitor returns before it is touched.
                    if (iRet == (int)EError.RET_CODE_NO_ERROR)
                        AcceptVideoFrom = szTo;
                }
            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception ({1}): {0}", exc.Message, szTo);
                iRet = (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }


            return (iRet);
        }


        /// <summary>
        /// Permet de passer un appel et d'attendre la reception du INITATED ou du DELIVERED.
        /// </summary>
        /// <param name="szTo">Numéro à joindre</param>
        /// <param name="TimeOut">Timeout de trace attente des evenenments</param>
        /// <returns></returns>
        public int MakeCallWaitForDelivered(string szTo, int TimeOut)
        {
            CGenericMediaDeviceEvent[] genEvts;
            int iRet = (int)EError.RET_CODE_UNEXPECTED;

            string szSession = _currentSessionRoomId;
			if (string.IsNullOrEmpty(szSession))
			{
				return (-4);
			}
            // Same session id rules as the other waiting methods: empty gives -4, and fewer than
            // five characters throws before registration.
            _currentWaitEventId = "internal" + szSession.Substring(0, 5);
			_queueAnyEvt.Register (_deviceGuid, _currentWaitEventId);
            try
            {
                // The call is placed only on a free CCO in NULL state. Otherwise iRet stays
                // UNEXPECTED and is returned with no call made.
                if (this.IsCurrentCCOFree && CCoState == ECCoState.ECCoSTATE_NULL)
                {
                    szTo = CContext.Controllers.DialingPlan.NormalizeNumberFromCallerToPbx(_domainGuid, szTo);


                    if (_genericMonitor != null)
                        iRet = _genericMonitor.MakeCallWithID(_deviceNumber, GetNumberWithByPassCode(szTo),_currentSessionRoomId);
                    else
                        return (int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL;

                    // A refused call returns its code at once, and the finally block still
                    // unregisters the key.
                    if (iRet != (int)EError.RET_CODE_NO_ERROR)
                        return iRet;

                    // Set only after the call is accepted, unlike MakeCallNoWait, which sets it
                    // before dialling.
                    SetLastDeviceAction(false);

                    // Waits once, up to TimeOut ms, for events targeting ALERTING. A successful
                    // DELIVERED keeps the NO_ERROR returned by MakeCallWithID.
                    genEvts = waitForCallEventInternal((int)EClass.cdAudioCall, EConnectionState.CTI_CONNECTION_STATE_ALERTING, TimeOut, _currentWaitEventId, "");
                    if (genEvts == null || (genEvts.Length > 0) && genEvts[genEvts.Length - 1] != null && !genEvts[genEvts.Length - 1]._success && genEvts[genEvts.Length - 1]._eventType == EGenericMediaDeviceEventType.CTI_EVENT_DELIVERED)
                    {
                        iRet = (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_NOTFOUND;
                    }
                    if ((genEvts != null) && (genEvts.Length > 0) && (genEvts[genEvts.Length - 1] != null) && ((genEvts[genEvts.Length - 1]._eventType != EGenericMediaDeviceEventType.CTI_EVENT_DELIVERED)))
                    {
                        iRet = (int)EError.RET_CODE_MEDIADEVICE_SCENARIO_CHANGED;
                    }
                }
                return iRet;

            }
            catch (Exception exc)
            {
                TWS_Logger.ClTrace.WriteLine("Exception ({1}, timeout={2}): {0}", exc.Message, GetNumberWithByPassCode(szTo), TimeOut);
                return (int)EError.RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_FAILED;
            }
            finally
            {
				_queueAnyEvt.Unregister (_deviceGuid, _currentWaitEventId);
				_currentWaitEventId = string.Empty;
            }

        }

        /// <summary>
        /// Permet de passer un appel et d'attendre sa réception.
        /// </summary>
        /// <param name="szTo">Numéro à joindre</param>
        /// <param name="TimeOut">Timeout de trace attente des evenenments</param>
        /// <returns></returns>
        public int MakeCallWaitForEstablished(string szTo, int TimeOut)
        {
            // Both extra flags go to the four-argument overload as false.
            return this.MakeCallWaitForEstablished(szTo, TimeOut, false, false);
			
			
        }
    }
}
