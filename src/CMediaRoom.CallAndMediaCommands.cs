/*
 * Drives one media device's call and media work by forwarding commands to two controllers:
 * _genericMonitor for call control (dial, reconnect, retrieve, transfer, reset) and _mediaControl
 * for media on the active connection (play, record, keypad digits, mute, video). The blocking
 * methods follow one pattern. They register a wait key on the shared _queueAnyEvt queue, issue the
 * command, wait for a matching call or voice event, then unregister the key. The fields
 * _currentPlayWork, _currentRecWork and _currentVideoWork track what the device is doing, so
 * StartPlay and StartRecord stop each other before starting. Results are integer codes where E_OK
 * is success, and caught exceptions become E_FAIL or -1.
 */
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Tools;
using System;
using System.IO;
using System.Threading;
using TWS_Constants;
using TWS_Logger;

namespace Telvirex.TWS.MediaService
{
    public partial class CMediaRoom : MarshalByRefObject, IGenericMediaDeviceInterface
    {
        #region -- Public Methods --

        /// <summary>
        /// Dials szTo and blocks until the far end answers (AudioAnswer), a failure event arrives
        /// or TimeOut elapses. A dial the monitor refuses returns the monitor's code. A wait that
        /// ends badly returns E_TIMEOUT, A_C_DESTFAILURE or A_C_DESTFAILURE2. A normal answer
        /// returns the E_OK the monitor gave when dialling.
        /// </summary>
        public int MakeCallWaitForEstablished(string szTo, int TimeOut, bool isAudioVideo = false, bool isForConference = false)
        {
            // -5 is what the caller gets when the CCO is not both free and idle, because the whole
            // dialling block is then skipped.
            int retValue = -5;
            // Without a session room id no wait key can be built, so -4 is returned before
            // anything is registered.
            if (string.IsNullOrEmpty(_currentSessionRoomId))
                return -4;

            // The wait key is "internal" plus the first five characters of the room id, so a room
            // id "ABCDE123" gives "internalABCDE". An id shorter than five characters makes
            // Substring throw here, before the try, so the exception goes straight to the caller.
            // The same key is later handed to waitForCallEventInternal and unregistered when the
            // wait ends.
            _currentWaitEventId = "internal" + _currentSessionRoomId.Substring(0, 5);
            _queueAnyEvt.Register(_deviceGuid, _currentWaitEventId);

            try
            {
                // Dialling happens only on a free CCO in the Ccos_Idle state; any other
                // combination skips to the final return.
                if (IsCurrentCCOFree && CCoState == ECCoState.Ccos_Idle)
                {

                    // Dial the number
                    TWS_Logger.ClTrace.WriteLine("({0}, timeout={1}, isAudioVideo={2}, isForConference={3})", GetNumberWithByPassCode(szTo),TimeOut,isAudioVideo,isForConference);

                    // Normalisation runs before GetNumberWithByPassCode, so the bypass test below
                    // compares the PBX form of the number with the internal length.
                    szTo = TWS_Context.CContext.Controllers.DialingPlan.NormalizeNumberFromCallerToPbx(_domainGuid, szTo);

                    if (_genericMonitor != null)
                    {
                        // Video takes precedence: when isAudioVideo is set, isForConference is
                        // ignored. All three monitor calls pass _currentSessionRoomId along with
                        // the bypassed number.
                        if (isAudioVideo)
                            retValue = _genericMonitor.MakeCallVideo(_deviceNumber, GetNumberWithByPassCode(szTo), EMediaType.TMediaType_Video_AudioOnly, string.Empty, _currentSessionRoomId);
                        else
                        if(isForConference)
                          retValue = _genericMonitor.MakeCall2WithIDForConference(_deviceNumber, GetNumberWithByPassCode(szTo), _currentSessionRoomId);
                        else
                            retValue = _genericMonitor.MakeCallWithID(_deviceNumber, GetNumberWithByPassCode(szTo), _currentSessionRoomId);                      
                    }
                    else
                        return -4;

                    // A dial the monitor does not accept returns its code at once, without waiting
                    // for any event.
                    if (retValue != (int)TWSErrorCode.E_OK)
                        return retValue;

                    SetLastDeviceAction(false);

                    // Wait for established or error.
                    var gevts = waitForCallEventInternal((int)EClass.cdAudioCall, EConnectionState.ConnectionState_AudioAnswer, TimeOut, _currentWaitEventId);

                    // How the checks below read the last event of the returned array. A null array
                    // gives E_TIMEOUT, and so does a genDevEvType_Call event whose _success is
                    // false. An event of any other type gives A_C_DESTFAILURE2 when
                    // _connectionClearedCauseOfMediaDeviceDialog is set, otherwise
                    // A_C_DESTFAILURE. A successful call event or an empty array keeps the E_OK
                    // from dialling. The trace line logs only the first event's type.
                    if (gevts != null && gevts.Length > 0)
                        TWS_Logger.ClTrace.WriteLine("waitForCallEvent return gevts type {0} at {1}", gevts[0]._eventType.ToString(), DateTime.Now.ToLongTimeString() + ":" + DateTime.Now.Millisecond.ToString());
                    else
                        TWS_Logger.ClTrace.WriteLine("waitForCallEvent return gevts null at {0}", DateTime.Now.ToLongTimeString() + ":" + DateTime.Now.Millisecond.ToString());

                    // Nothing or nothing of intesting
                    if (gevts == null /* timer on error or a error response */ || (gevts.Length > 0 && gevts[gevts.Length - 1] != null && !gevts[gevts.Length - 1]._success && gevts[gevts.Length - 1]._eventType == EGenericMediaDeviceEventType.genDevEvType_Call))
                        retValue = (int)TWSErrorCode.E_TIMEOUT;

                    // Last event is not good
                    if (gevts != null && gevts.Length > 0 && gevts[gevts.Length - 1] != null && gevts[gevts.Length - 1]._eventType != EGenericMediaDeviceEventType.genDevEvType_Call)
                    {
                        // some errors
                        if (_connectionClearedCauseOfMediaDeviceDialog)
                            retValue = (int)TWSErrorCode.A_C_DESTFAILURE2;
                        else
                            retValue = (int)TWSErrorCode.A_C_DESTFAILURE;
                    }

                }
                return retValue;
            }
            catch (Exception e)
            {
                // Exceptions here return -1 rather than E_FAIL.
                TWS_Logger.ClTrace.WriteLine("({1}, timeout={2}): {0}", e.Message, GetNumberWithByPassCode(szTo), TimeOut);
                return -1;
            }
            finally
            {
                // Releasing the key and clearing _currentWaitEventId ends this wait on every
                // return; the next blocking call on this room rebuilds the same key from the same
                // room id.
                _queueAnyEvt.Unregister(_deviceGuid, _currentWaitEventId);
                _currentWaitEventId = string.Empty;
            }
        }


        /// <summary>
        /// Follows the same flow as MakeCallWaitForEstablished but waits for the Notified state, so
        /// it returns once the called party is being alerted rather than once it answers. It always
        /// dials with MakeCallWithID, with no video or conference choice. Every non-call last event
        /// maps to A_C_DESTFAILURE, with no DESTFAILURE2 case.
        /// </summary>
        public int MakeCallWaitForNotified(string szTo, int TimeOut)
        {
            int retValue = -5;
            if (string.IsNullOrEmpty(_currentSessionRoomId))
                return -4;

            // The key is built as in the established variant: "internal" plus the first five
            // room-id characters, computed before the try.
            _currentWaitEventId = "internal" + _currentSessionRoomId.Substring(0, 5);
            _queueAnyEvt.Register(_deviceGuid, _currentWaitEventId);
          
            try
            {
                // If the CCO is not free and idle, nothing is dialled and -5 is returned
                // unchanged.
                if (IsCurrentCCOFree && CCoState == ECCoState.Ccos_Idle)
                 {

                    // Dial the number

                    szTo = TWS_Context.CContext.Controllers.DialingPlan.NormalizeNumberFromCallerToPbx(_domainGuid, szTo);

                    if (_genericMonitor != null)
                        retValue = _genericMonitor.MakeCallWithID(_deviceNumber, GetNumberWithByPassCode(szTo), _currentSessionRoomId);
                    else
                        return -4;

                    // A refused dial returns the monitor's code without waiting.
                    if (retValue != (int)TWSErrorCode.E_OK)
                        return retValue;

                    SetLastDeviceAction(false);

                    // Wait for established or error.
                    var gevts = waitForCallEventInternal((int)EClass.cdAudioCall, EConnectionState.ConnectionState_Notified, TimeOut, _currentWaitEventId);

                    // Nothing or nothing of intesting
                    if (gevts == null /* timer on error or a error response */ || (gevts.Length > 0 && gevts[gevts.Length - 1] != null && !gevts[gevts.Length - 1]._success && gevts[gevts.Length - 1]._eventType == EGenericMediaDeviceEventType.genDevEvType_Call))
                        retValue = (int)TWSErrorCode.E_TIMEOUT;

                    // Last event is not good
                    if (gevts != null && gevts.Length > 0 && gevts[gevts.Length - 1] != null && gevts[gevts.Length - 1]._eventType != EGenericMediaDeviceEventType.genDevEvType_Call)
                    {
                        // some errors
                        retValue = (int)TWSErrorCode.A_C_DESTFAILURE;
                    }

                }
                return retValue;
            }
            catch (Exception e)
            {
                // As in the established variant, an exception yields -1.
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->MakeCallWaitForNotified({1}, timeout={2}): {0}", e.Message, GetNumberWithByPassCode(szTo), TimeOut);
                return -1;
            }
            finally
            {
                // The key is released on every return, as in the established variant.
                _queueAnyEvt.Unregister(_deviceGuid, _currentWaitEventId);
                _currentWaitEventId = string.Empty;
            }
        }

        #region --- Call Management ---


        /// <summary>
        /// Takes back the call szCall. When the CCO holds more than one connection, the active one
        /// is cleared first and szCall is retrieved afterwards. Only RetrieveCall's code is
        /// returned, so the value from ClearConnectionActive is replaced. Without a monitor the
        /// result is E_NOTVALIDTYPE.
        /// </summary>
        public int ReconnectCall(string szCall)
        {
            var retValue = 0;
            try
            {
                if (_genericMonitor != null)
                {
                    // With more than one connection, for example one active and one held, the
                    // active connection is cleared so that only the one to retrieve remains.
                    if (CurrentCco.CountConnections() > 1)
                    {
                        retValue = ClearConnectionActive();
                    }
                    retValue = RetrieveCall(szCall);
                }
                else
                    retValue = (int)TWSErrorCode.E_NOTVALIDTYPE;
            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception ({1}): {0}", e.Message, szCall);
                retValue = (int)TWSErrorCode.E_FAIL;
            }
            return retValue;
        }

        /// <summary>
        /// Works like ReconnectCall but finds the target itself. After clearing the active
        /// connection when several exist, it reconnects the CCO's held connection by its
        /// m_connectionId. With no held connection, or one without an id, the result is
        /// E_RECONNECTERROR.
        /// </summary>
        public int ReconnectCallActive()
        {
            var retValue = 0;
            try
            {
                if (_genericMonitor != null)
                {
                    if (CurrentCco.CountConnections() > 1)
                    {
                        retValue = ClearConnectionActive();
                    }
                    // The held connection is read after the clearing step, so it reflects the CCO
                    // state once the active connection has been dropped.
                    var conn = CurrentCco.GetHeldConnection();

                    if (conn != null && !string.IsNullOrEmpty(conn.m_connectionId))
                        retValue = _genericMonitor.ReconnectCall(conn.m_connectionId, _deviceNumber);
                    else
                        retValue = (int)TWSErrorCode.E_RECONNECTERROR;
                }
                else
                    retValue = (int)TWSErrorCode.E_NOTVALIDTYPE;
            }
            catch (Exception e)
            {
                // Exceptions go to CLogger.Error with the whole exception object rather than to
                // the trace log.
                TWS_Logger.CLogger.Error(e);
                retValue = (int)TWSErrorCode.E_FAIL;
            }
            return retValue;
        }

        /// <summary>
        /// Combines ReconnectCallActive with the AudioAnswer wait of MakeCallWaitForEstablished.
        /// The key is registered before the reconnect, and the wait result is mapped the same way
        /// except that there is no DESTFAILURE2 case.
        /// </summary>
        public int ReconnectCallActiveAndWaitForEstablished(int timeout)
        {
             if (string.IsNullOrEmpty(_currentSessionRoomId))
                return -4;

            // The key is "internal" plus five room-id characters, built before the try as in the
            // dial methods.
            _currentWaitEventId = "internal" + _currentSessionRoomId.Substring(0, 5);
            _queueAnyEvt.Register(_deviceGuid, _currentWaitEventId);

            try
            {
                TWS_Logger.ClTrace.WriteLine("(timeout={0})", timeout);

                var retValue = -5;

                if (_genericMonitor != null)
                {
                    if (CurrentCco.CountConnections() > 1)
                    {
                        retValue = ClearConnectionActive();
                    }
                    var conn = CurrentCco.GetHeldConnection();

                    if (conn != null && !string.IsNullOrEmpty(conn.m_connectionId))
                        retValue = _genericMonitor.ReconnectCall(conn.m_connectionId, _deviceNumber);
                    else
                        retValue = (int)TWSErrorCode.E_RECONNECTERROR;

                }
                else
                    retValue = (int)TWSErrorCode.E_NOTVALIDTYPE;

                // A refused reconnect, a missing held connection or a missing monitor returns its
                // code here without waiting.
                if (retValue != (int)TWSErrorCode.E_OK)
                    return retValue;

                // Wait for established or error.
                var gevts = waitForCallEventInternal((int)EClass.cdAudioCall, EConnectionState.ConnectionState_AudioAnswer, timeout, _currentWaitEventId);

                if (gevts != null && gevts.Length > 0)
                    TWS_Logger.ClTrace.WriteLine("waitForCallEvent return gevts type {0} at {1}", gevts[0]._eventType.ToString(), DateTime.Now.ToLongTimeString() + ":" + DateTime.Now.Millisecond.ToString());
                else
                    TWS_Logger.ClTrace.WriteLine("waitForCallEvent return gevts null at {0}", DateTime.Now.ToLongTimeString() + ":" + DateTime.Now.Millisecond.ToString());

                // Nothing or nothing of intesting
                if (gevts == null /* timer on error or a error response */ || (gevts.Length > 0 && gevts[gevts.Length - 1] != null && !gevts[gevts.Length - 1]._success && gevts[gevts.Length - 1]._eventType == EGenericMediaDeviceEventType.genDevEvType_Call))
                    retValue = (int)TWSErrorCode.E_TIMEOUT;

                // Last event is not good
                if (gevts != null && gevts.Length > 0 && gevts[gevts.Length - 1] != null && gevts[gevts.Length - 1]._eventType != EGenericMediaDeviceEventType.genDevEvType_Call)
                {
                    // some errors
                    retValue = (int)TWSErrorCode.A_C_DESTFAILURE;
                }

                return retValue;
            }
            catch (Exception e)
            {
                // Any exception during the reconnect or the wait returns E_FAIL.
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->ReconnectCallActive(): {0}",e.Message );
                return (int)TWSErrorCode.E_FAIL;
            }
            finally
            {
                // The key is released on every return, as in the dial methods.
                _queueAnyEvt.Unregister(_deviceGuid, _currentWaitEventId);
                _currentWaitEventId = string.Empty;
            }
        }


        /// <summary>
        /// Starts a background thread that resets the device after a delay. No thread is started
        /// once countRegisterThreads has reached 5. The counter is raised inside the new thread
        /// rather than here, so it counts threads that have already begun running.
        /// </summary>
        public void ResetDeviceLaunchThread()
        {
            if (countRegisterThreads < 5)
            {
                Thread t = new Thread(new ThreadStart(ResetDeviceThread));
                t.Start();
            }
        }

        /// <summary>
        /// The counter is incremented before sleeping, so each later run waits one more step of
        /// 37.5 s before calling ResetDevice. The reset result is discarded.
        /// </summary>
        public void ResetDeviceThread()
        {
            countRegisterThreads++;
            Thread.Sleep(37500 * countRegisterThreads);//retry initialisation : 37.5s,75s,112.5s,150s,187.5s
            ResetDevice();
        }

        /// <summary>
        /// Asks the monitor to reset its SIP monitor for _deviceNumber and passes that code back.
        /// Without a monitor the result is E_NOTVALIDTYPE, and an exception gives E_FAIL.
        /// </summary>
        public int ResetDevice()
        {
            try
            {
                if (_genericMonitor != null)
                    return _genericMonitor.ResetSIPMonitor(_deviceNumber);
                else
                    return (int)TWSErrorCode.E_NOTVALIDTYPE;

            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->ResetDevice(): {0}", e.Message);

                return (int)TWSErrorCode.E_FAIL;
            }
        }


        /// <summary>
        /// Retrieves the call identified by szCall on this device through the monitor, with the
        /// same E_NOTVALIDTYPE and E_FAIL fallbacks as the other monitor wrappers.
        /// </summary>
        public int RetrieveCall(string szCall)
        {
            try
            {
                if (_genericMonitor != null)
                    return _genericMonitor.RetrieveCall(szCall, _deviceNumber);
                else
                    return (int)TWSErrorCode.E_NOTVALIDTYPE;

            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->RetrieveCall({1}): {0}", e.Message, szCall);
                return (int)TWSErrorCode.E_FAIL;
            }
        }


        /// <summary>
        /// Retrieves a held call. The CCO's held connection id is preferred; only when the CCO
        /// reports no held connection does it fall back to the monitor's RetrieveCallHeld by device
        /// number.
        /// </summary>
        public int RetrieveCallHeld()
        {
            try
            {
                if (_genericMonitor != null)
                {
                    var conn = GetCurrentCco().GetHeldConnection();

                    if (conn != null)
                    {
 
                        return _genericMonitor.RetrieveCall(conn.m_connectionId, _deviceNumber);
                    }

                    return _genericMonitor.RetrieveCallHeld(_deviceNumber);
                }
                else
                    return (int)TWSErrorCode.E_NOTVALIDTYPE;

            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->RetrieveCallHeld(): {0}",e.Message );
                return (int)TWSErrorCode.E_FAIL;
            }
        }


        /// <summary>
        /// Returns -100 in every case; no device or monitor call is made.
        /// </summary>
        public int SetVoiceDeviceFree()
        {
            try
            {
                return -100;
            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->SetVoiceDeviceFree(): {0}", e.Message);

                return (int)TWSErrorCode.E_FAIL;
            }

        }


        /// <summary>
        /// Blind-transfers the active call to szTo after dialling-plan normalisation. Unlike the
        /// dial methods, no bypass prefix is added. Without a monitor the result is -4.
        /// </summary>
        public int SingleStepTransferActive(string szTo)
        {
            try
            {
                szTo = TWS_Context.CContext.Controllers.DialingPlan.NormalizeNumberFromCallerToPbx(_domainGuid, szTo);

                if (_genericMonitor != null)
                {
                    // SetLastDeviceAction(false) is called before the transfer, as the dial paths
                    // do once a call has been placed.
                    SetLastDeviceAction(false);
                    return _genericMonitor.SingleStepTransferActive(_deviceNumber, szTo);
                }
                else
                    return -4;
            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->SingleStepTransferActive({1}): {0}", e.Message, szTo);

                return (int)TWSErrorCode.E_FAIL;
            }
        }

        #endregion


        #endregion


        #region -- Internal Methods --

        /// <summary>
        /// ajout des caractères de bypass sur le numéro interne s'il existe
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        string GetNumberWithByPassCode(string number)
        {
            // Looks up the dialling plan for this room's domain; when no plan exists the number is
            // returned unchanged.
            var dp = TWS_Context.CContext.Controllers.DialingPlan.GetByDomain(_domainGuid);
            if (dp != null)
            {
                // A number no longer than InternalLength gets BYPASSFORWARDCODE in front. With
                // InternalLength 4, "1234" becomes BYPASSFORWARDCODE followed by "1234", while
                // "0612345678" is left as it is. A null number throws here whenever a plan exists.
                if (number.Length <= dp.InternalLength)
                {
                    return BYPASSFORWARDCODE + number;
                }
            }
            return number;

        }


        #region -- Gestion des médias --

        /// <summary>
        /// Plays audioFileName on the active connection without the steps StartPlay performs. There
        /// is no path lookup, format conversion, stop of a running play or record, or START_PLAY
        /// event. The control's result is not checked, and _currentPlayWork becomes dwPlay either
        /// way. When the CCO is free the method returns at once.
        /// </summary>
        public void PlayMedia(string audioFileName, bool stopByRecvDTMF)
        {
            int iRetValue = 0;
            try
            {
                if (IsCurrentCCOFree)
                    return;

                TWS_Logger.ClTrace.WriteLine("from device {0}", _deviceNumber);
                if (_mediaControl != null)
                {

                    _mediaControl.PlayMedia(CurrentCco.GetActiveConnectionId(), audioFileName, iRetValue, stopByRecvDTMF);

                    _currentPlayWork = EDeviceWorkType.dwPlay;
                }
            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception (): {0}", e.Message);
            }
        }


        /// <summary>
        /// Listens for up to WaitOnStartPlayErr ms for a voice channel error after a play has
        /// started. Returns true only if a successful gen_EVENT_VOICE_CHANNEL_ERROR is among the
        /// returned events; a timeout, other events or an exception give false.
        /// </summary>
        private bool WaitForStartPlayError()
        {
            var bAck = false;
            var timeout = WaitOnStartPlayErr;
            // The key is five characters of a new GUID followed by "internal", for example
            // "3f2a9internal". It is fresh on every call and differs in form from the
            // "internal"-plus-room-id keys of the call waits.
            var guid = Guid.NewGuid().ToString().Substring(0, 5) + "internal";
            _queueAnyEvt.Register(_deviceGuid, guid, false);

            try
            {

                TWS_Logger.ClTrace.WriteLine("from device {0}, timeout = {1}", _deviceNumber, timeout);
                var gevts = WaitForVoiceEventInternal((int)EClass.cdVoice, EGenericVoiceEvent.gen_EVENT_VOICE_CHANNEL_ERROR, timeout, guid);
                if (gevts != null && gevts.Length > 0)
                {
                    // Every returned event is scanned rather than only the last, so any successful
                    // channel error in the window counts.
                    foreach (var evt in gevts)
                    {
                        if (evt._success && evt._voiceEvent == EGenericVoiceEvent.gen_EVENT_VOICE_CHANNEL_ERROR)
                        {
                            bAck = true;
                            break;
                        }
                    }
                }

                _queueAnyEvt.Unregister(_deviceGuid, guid);
                guid = string.Empty;
            }
            catch (Exception e)
            {
                bAck = false;
                TWS_Logger.ClTrace.WriteLine("Exception {0}", e.Message);
                _queueAnyEvt.Unregister(_deviceGuid, guid);
                guid = string.Empty;
            }

            return bAck;
        }

        /// <summary>
        /// Plays with the START_PLAY event enabled.
        /// </summary>
        public int StartPlay(string audioFileName, bool stopByRecvDTMF)
        {
            return StartPlay(audioFileName, stopByRecvDTMF, false);
        }

        /// <summary>
        /// Starts playing a file on the active connection. The steps run in order: stop a running
        /// record, resolve the file path, convert MP3 or SPX to WAV, and start the play. Shortly
        /// after a call was established, it then checks for an early channel error and retries
        /// once. Finally it raises START_PLAY unless dontSendEvent is set. A play already running
        /// is stopped and the request is started again.
        /// </summary>
        public int StartPlay(string audioFileName, bool stopByRecvDTMF, bool dontSendEvent)
        {
            int retValue = 0;
            // WAV files keep the Wav type; files produced by conversion are passed to the control
            // as Default.
            int mediaFileType = (int)EMediaFileType.EMediaFileType_Wav;
            try
            {
                //Erreur : "aucun call en cours"
                if (IsCurrentCCOFree)
                {
                    return (int)TWSErrorCode.E_NOCALLPENDING;
                }

                TWS_Logger.ClTrace.WriteLine("({1}, {2}) from device {0}", _deviceNumber, audioFileName,
                                             stopByRecvDTMF.ToString());
 
                 if (retValue == (int)TWSErrorCode.E_OK && _mediaControl != null)
                {
                    if (_currentRecWork == EDeviceWorkType.dwRecord)
                        StopRecord();
                    // Only an idle player starts a new play. In the dwPlay state the current play
                    // is stopped and StartPlay is called again, and any other state returns
                    // E_COMMANDINPROGRESS.
                    if (_currentPlayWork == EDeviceWorkType.dwNone)
                    {
                        var fileConverter = new CFileConverter();
                        // A name that is not an existing path is looked up under the data
                        // directory. With TwsDataDirectory set to D:\Data and _tmpApp "App1",
                        // "hello.wav" becomes D:\Data\TWS_MediaServer\App1\hello.wav. The built-in
                        // default directory is used when the setting has no value. If that file is
                        // missing too, the result is E_FILENOTFOUND.
                        if (!File.Exists(audioFileName))
                        {
                            var rootDir = TWS_Context.CContext.Controllers.Parameters.GetSettingValue<string>("TWS_GLOBAL", "TwsDataDirectory", @"c:\Program Files\TWS3\TWS_Web\TWS_Data");
                            audioFileName = rootDir + @"\TWS_MediaServer\" + _tmpApp + @"\" + audioFileName;
                            TWS_Logger.ClTrace.WriteLine("({1}) from device {0}", _deviceNumber, audioFileName);
                            if (!File.Exists(audioFileName))
                                retValue = (int)TWSErrorCode.E_FILENOTFOUND;
                        }
                        if (retValue == (int)TWSErrorCode.E_OK)
                        {
                            // The digit-stop flag is only set to true here, so a false argument
                            // leaves an earlier setting as it was. _currentDTMFEvt is cleared so
                            // this play starts without a pending digit event.
                            if (stopByRecvDTMF)
                            {
                                _stopPlayByRecvDTMF = stopByRecvDTMF;
                                _currentDTMFEvt = null;
                            }

                            // "prompt.mp3" is converted once into "prompt.wav" beside it. An
                            // existing WAV of that name is reused without converting, and a
                            // converter result other than 0 returns E_CONVERTERROR at once.
                            if (CTools.IsExtInFileName(audioFileName, ".mp3"))
                            {
                                //convert mp3 to wav
                                TWS_Logger.ClTrace.WriteLine("Convert MP3 to WAV");
                                if (!File.Exists(audioFileName.Replace(".mp3", ".wav")))
                                {
                                    if (
                                        fileConverter.convertFile(audioFileName, audioFileName.Replace(".mp3", ".wav"))
                                        != 0)
                                    {
                                        return (int)TWSErrorCode.E_CONVERTERROR;
                                    }
                                }
                                audioFileName = audioFileName.Replace(".mp3", ".wav");
                                mediaFileType = (int)EMediaFileType.EMediaFileType_Default;
                            }
                            else if (CTools.IsExtInFileName(audioFileName, ".spx"))
                            {
                                //convert spx to wav
                                TWS_Logger.ClTrace.WriteLine("Convert SPX to WAV");
                                // The same rule applies to Speex: "prompt.spx" yields and reuses
                                // "prompt.wav".
                                if (!File.Exists(audioFileName.Replace(".spx", ".wav")))
                                {
                                    if (
                                        fileConverter.convertFile(audioFileName, audioFileName.Replace(".spx", ".wav"))
                                        != 0)
                                    {
                                        return (int)TWSErrorCode.E_CONVERTERROR;
                                    }
                                }
                                audioFileName = audioFileName.Replace(".spx", ".wav");
                                mediaFileType = (int)EMediaFileType.EMediaFileType_Default;
                            }
                            // A missing file at this point means the conversion left no WAV
                            // behind, which is reported as E_CONVERTERROR.
                            if (File.Exists(audioFileName))
                            {
                                // _currentFilePlayed is set before the control is asked to play,
                                // so it names the file even if the play call then fails.
                                _currentFilePlayed = audioFileName;
                                // A negative control result gives -2000 and leaves
                                // _currentPlayWork untouched; any other result marks the device as
                                // playing.
                                if (_mediaControl.PlayMedia(CurrentCco.GetActiveConnectionId(), audioFileName, mediaFileType, stopByRecvDTMF) <
                                    0)
                                {
                                    retValue = -2000;
                                }
                                else
                                {
                                    _currentPlayWork = EDeviceWorkType.dwPlay;
                                }
                            }
                            else
                            {
                                retValue = (int)TWSErrorCode.E_CONVERTERROR;
                            }
                            // in case of audio issue we have to wait before retrying to play again
                            // to let time to the sip driver to create a new rtp connection
                            // and to not get an error again 
                            if (retValue == (int)TWSErrorCode.E_OK)
                            {
                                // Take WaitAfterStartPlayErr as 2000 and WaitOnStartPlayErr as
                                // 1000, so waitMax is 3000 ms. If the call was established 1200 ms
                                // ago, WaitForStartPlayError listens for up to 1000 ms. On a
                                // channel error the thread sleeps 3000 − 1200 = 1800 ms, resets
                                // the play state and plays again. Plays starting 3000 ms or more
                                // after establishment skip this check entirely.
                                var delai = DateTime.Now - _lastEstablishedDate;
                                var msDelai = delai.TotalMilliseconds;
                                var waitMax = WaitAfterStartPlayErr + WaitOnStartPlayErr;
                                if (msDelai < waitMax)
                                {
                                    // The retry starts at least waitMax ms after establishment, so
                                    // it does not wait again. It passes dontSendEvent true,
                                    // leaving the single START_PLAY to this outer call.
                                    if (WaitForStartPlayError())
                                    {
                                        var restTimeToWait = waitMax - msDelai;
                                        TWS_Logger.CLogger.Info("Waiting {0} ms before restarting", restTimeToWait);
                                        Thread.Sleep(Convert.ToInt32(restTimeToWait));
                                        // Setting dwNone makes the recursive call take the
                                        // fresh-play branch instead of the stop-and-restart
                                        // branch.
                                        _currentPlayWork = EDeviceWorkType.dwNone;
                                        retValue = StartPlay(audioFileName, stopByRecvDTMF, true);
                                    }
                                }
                            }
                            // The event goes out only on success and only from the outermost call
                            // that allowed it.
                            if (retValue == (int)TWSErrorCode.E_OK && !dontSendEvent)
                            {
                                OnMediaDeviceEvent(new CGenericMediaDeviceEvent(EGenericVoiceEvent.gen_EVENT_VOICE_START_PLAY));
                            }
                        }
                    }
                    else if (_currentPlayWork == EDeviceWorkType.dwPlay)
                    {
                        // A running play is stopped first. A stop error is returned as it is;
                        // otherwise the play is started again through the two-argument overload.
                        int iRetLcl = StopPlay();
                        if (iRetLcl != 0)
                        {
                            retValue = iRetLcl;
                        }
                        else
                        {
                            retValue = StartPlay(audioFileName, stopByRecvDTMF);
                        }
                    }
                    else
                    {
                        retValue = (int)TWSErrorCode.E_COMMANDINPROGRESS;
                    }
                }
                else
                {
                    retValue = (int)TWSErrorCode.E_DEVICENOTCONNECT;
                }
                TWS_Logger.ClTrace.WriteLine("({1}) from device {0} - return {2}", _deviceNumber, audioFileName, retValue);
                return retValue;
            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->StartPlay(): {0}", e.Message);

                // An exception clears _currentFilePlayed and returns E_FAIL.
                _currentFilePlayed = string.Empty;
                return (int)TWSErrorCode.E_FAIL;
            }
        }

        /// <summary>
        /// Uses a 5000 ms wait for the end of the play.
        /// </summary>
        public int StartPlaySync(string audioFileName, bool stopByRecvDTMF)
        {
            return StartPlaySync(audioFileName, 5000, stopByRecvDTMF);
        }

        /// <summary>
        /// Plays a file and blocks until gen_EVENT_VOICE_END_PLAY arrives or timeout ms pass. The
        /// key is registered before the play starts, so the end event is waited on under a key that
        /// exists from the start. StartPlay runs with dontSendEvent true, so no START_PLAY is
        /// raised. The method returns E_OK whenever no exception occurs; StartPlay's code and
        /// whether the end event arrived are not passed back.
        /// </summary>
        public int StartPlaySync(string audioFileName, int timeout, bool stopByRecvDTMF)
        {
            var guid = Guid.NewGuid().ToString().Substring(0, 5) + "internal";
            _queueAnyEvt.Register(_deviceGuid, guid, false);
            int retValue = 0;

            try
            {
                TWS_Logger.ClTrace.WriteLine("CMediaRoom->StartPlaySync({1}, {2}) from device {0}",
                                             _deviceNumber, audioFileName, stopByRecvDTMF.ToString());
                StartPlay(audioFileName, stopByRecvDTMF, true);

                TWS_Logger.ClTrace.WriteLine("CMediaRoom->StartPlaySync() - WaitForVoiceEvent from device {0}, timeout = {1}", _deviceNumber, timeout);
                
                WaitForVoiceEventInternal((int)EClass.cdVoice, EGenericVoiceEvent.gen_EVENT_VOICE_END_PLAY, timeout,
                                          guid);
                _queueAnyEvt.Unregister(_deviceGuid, guid);
                guid = string.Empty;
                retValue = (int)TWSErrorCode.E_OK;
            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->StartPlay(): {0}", e.Message);
                _queueAnyEvt.Unregister(_deviceGuid, guid);
                guid = string.Empty;
                retValue = (int)TWSErrorCode.E_FAIL;
            }

            return retValue;
        }

        /// <summary>
        /// Stores the requested file type in _currentMediaFileType before recording and puts it
        /// back to Default when StartRecord does not return E_OK.
        /// </summary>
        public int StartRecord(string audioFileName, EMediaFileType mediaFileType, bool playbeep)
        {
            _currentMediaFileType = mediaFileType;
            int retValue = StartRecord(audioFileName, playbeep);
            if (retValue != (int)TWSErrorCode.E_OK)
            {
                _currentMediaFileType = EMediaFileType.EMediaFileType_Default;
            }
            return retValue;
        }

        /// <summary>
        /// Starts recording the active connection into a WAV file. It stops any running play,
        /// forces the .wav extension, creates the folder and deletes an old file. It can play a
        /// beep and wait for it, then starts the record, raises START_RECORD and stamps the start
        /// time. While a record is running it returns E_COMMANDINPROGRESS.
        /// </summary>
        public int StartRecord(string audioFileName, bool playbeep)
        {
            string bipAudioFileName;
            int mediaFileType = (int)EMediaFileType.EMediaFileType_Default;
            try
            {
                if (IsCurrentCCOFree)
                {
                    return (int)TWSErrorCode.E_NOCALLPENDING;
                }

                TWS_Logger.ClTrace.WriteLine("({1}) from device {0}", _deviceNumber, audioFileName);
                if (_mediaControl != null)
                {
                    if (_currentPlayWork == EDeviceWorkType.dwPlay)
                        StopPlay();

                    if (_currentRecWork == EDeviceWorkType.dwNone)
                    {
                        // The last four characters are taken as the extension, so "msg.mp3" and
                        // "msg.spx" both become "msg.wav". A null or empty name skips this step
                        // and makes FileInfo throw, which the catch turns into E_FAIL. A name
                        // shorter than four characters fails in Substring the same way.
                        if (!String.IsNullOrEmpty(audioFileName))
                            audioFileName = audioFileName.Substring(0,audioFileName.Length-4) + ".wav";
                        var fileToDelete = new FileInfo(audioFileName);
                        if (!fileToDelete.Directory.Exists)
                        {
                            Directory.CreateDirectory(fileToDelete.DirectoryName);
                        }

                        // An existing file with the target name is deleted before recording
                        // begins.
                        if (fileToDelete.Exists)
                        {
                            fileToDelete.Delete();
                        }
                        // The beep is played through StartPlaySync, which waits up to 5 s for its
                        // end, and a 300 ms pause follows before recording. A missing beep media
                        // is logged, and the record goes ahead without it.
                        if (playbeep)
                        {
                            var result = TWS_Context.CContext.Controllers.MediaFiles.GetTelvirexMediaByName("TWS_MailServer_Bip");
                            if (result != null && result.Ok)
                            {
                                bipAudioFileName = result.Result.Path;
                                TWS_Logger.ClTrace.WriteLine("Play bip ({0})",bipAudioFileName);
                                StartPlaySync(bipAudioFileName, false);
                                Thread.Sleep(300);
                            }
                            else
                            {
                                if (result!=null)
                                    TWS_Logger.ClTrace.WriteLine("No bip file found" + result.ErrorMessage);
                            }
                        }
                        _currentFileRecorded = audioFileName;
                        // A negative control result returns -2000; by then _currentFileRecorded
                        // already holds the name.
                        if (_mediaControl.Record(CurrentCco.GetActiveConnectionId(), audioFileName, mediaFileType) <
                            0)
                        {
                            return -2000;
                        }

                        OnMediaDeviceEvent(new CGenericMediaDeviceEvent(EGenericVoiceEvent.
                                                                            gen_EVENT_VOICE_START_RECORD));
                        // _dateStartRecord is taken only after a successful start and after
                        // START_RECORD has been raised.
                        _dateStartRecord = DateTime.Now;
                        return (int)TWSErrorCode.E_OK;
                    }
                    else
                        return (int)TWSErrorCode.E_COMMANDINPROGRESS;
                }
                else
                {
                    return (int)TWSErrorCode.E_DEVICENOTCONNECT;
                }
            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->StartRecord(): {0}", e.Message);

                _currentFileRecorded = string.Empty;
                return (int)TWSErrorCode.E_FAIL;
            }
        }

        /// <summary>
        /// Dispatches on recordMode and returns this room's session id in every case, including
        /// modes not listed in the switch.
        /// </summary>
        public string StartRecordForRec(string deviceToRecord, ERecordingMode recordMode, string audioFileName)
        {
            switch (recordMode)
            {
                case ERecordingMode.enRMIntrusion:
                    StartRecordForRecIntrusion(deviceToRecord, audioFileName);
                    break;
                case ERecordingMode.enRMDat:
                    StartRecordForRecDAT(deviceToRecord, audioFileName);
                    break;
            }
            return _currentSessionRoomId;
        }

        /// <summary>
        /// Calls the device, intrudes into its call and records it with no beep; each step runs
        /// only when the one before returned E_OK. StopRecord ends the record.
        /// </summary>
        private void StartRecordForRecIntrusion(string deviceToRecord, string audioFileName)
        {
            int retValue = MakeCallWaitForEstablished(deviceToRecord, 30000);
            if (retValue == (int)TWSErrorCode.E_OK)
                retValue = IntrudeConnectionActiveWaitForEstablished();
            if (retValue == (int)TWSErrorCode.E_OK)
                retValue = StartRecord(audioFileName, false);
            TWS_Logger.ClTrace.WriteLine("CMediaRoom->StartRecordForRecIntrusion({0}, {1}) - retValue = {2}", deviceToRecord, audioFileName, retValue);
        }

        /// <summary>
        /// Calls the device and records the call with no beep once it is established. StopRecord
        /// ends the record.
        /// </summary>
        private void StartRecordForRecDAT(string deviceToRecord, string audioFileName)
        {
            int retValue = MakeCallWaitForEstablished(deviceToRecord, 30000);
            if (retValue == (int)TWSErrorCode.E_OK)
                retValue = StartRecord(audioFileName, false);
            TWS_Logger.ClTrace.WriteLine("CMediaRoom->StartRecordForRecDAT({0}, {1}) - retValue = {2}", deviceToRecord, audioFileName, retValue);
        }


        /// <summary>
        /// Stops a running record and blocks up to 10 s on _evtRecordConverted, then returns
        /// _lastRecordDuration whether or not the event was signalled. With no record running the
        /// result is E_NOCURRENTCOMMAND, and when the control refuses to stop it is -2000.
        /// </summary>
        public int StopRecord()
        {
            try
            {
                if (_mediaControl != null)
                {
                    TWS_Logger.ClTrace.WriteLine("({0}) - currentWrk = {1}", _deviceNumber, _currentRecWork);

                    if (_currentRecWork == EDeviceWorkType.dwRecord)
                    {
                        if (
                            _mediaControl.StopCurrentRecord(CurrentCco.GetActiveConnectionId()) < 0)
                            return -2000;
                        TWS_Logger.ClTrace.WriteLine("bef wait");
                        _evtRecordConverted.WaitOne(10000, true);
                        TWS_Logger.ClTrace.WriteLine("after wait");
                        return _lastRecordDuration;
                    }
                    else
                        return (int)TWSErrorCode.E_NOCURRENTCOMMAND;
                }
                else
                    return (int)TWSErrorCode.E_DEVICENOTCONNECT;
            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}", e.Message);
                _currentFileRecorded = string.Empty;
                return (int)TWSErrorCode.E_FAIL;
            }
        }



        /// <summary>
        /// Stops the current play and waits up to 10 s for _evtPlayStopped. The event is reset
        /// first, so a signal from an earlier stop cannot end this wait at once. -29 is returned
        /// only when the wait times out and _currentPlayWork is still not dwNone. Any negative
        /// result sets the event, so threads waiting on it are released.
        /// </summary>
        public int StopPlay()
        {
            int retValue;
            try
            {
                if (IsCurrentCCOFree)
                {
                    return (int)TWSErrorCode.E_NOCALLPENDING;
                }
                else if (_mediaControl != null)
                {
                    if (_currentPlayWork == EDeviceWorkType.dwPlay)
                    {
                        _evtPlayStopped.Reset();
                        TWS_Logger.ClTrace.WriteLine("CMediaRoom->StopPlay()");

                        if (_mediaControl.StopCurrentPlay(CurrentCco.GetActiveConnectionId()) < 0)
                            retValue = -2000;
                        else
                            retValue = (int)TWSErrorCode.E_OK;

                        if ((!_evtPlayStopped.WaitOne(10000, true)) && (_currentPlayWork != EDeviceWorkType.dwNone))
                            retValue = -29;
                    }
                    else
                        retValue = (int)TWSErrorCode.E_NOCURRENTCOMMAND;
                }
                else
                {
                    retValue = (int)TWSErrorCode.E_DEVICENOTCONNECT;
                }
                if (retValue < 0)
                    _evtPlayStopped.Set();
            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->StopPlay(): {0}", e.Message);
                _currentFilePlayed = string.Empty;
                return (int)TWSErrorCode.E_FAIL;
            }
            return retValue;
        }


        /// <summary>
        /// Starts asynchronous digit collection, passing term to the control unchanged. The result
        /// is E_NOCALLPENDING when no call is up, -2000 when the control refuses, and
        /// E_DEVICENOTCONNECT without a control.
        /// </summary>
        public int WaitForDTMFAsync(int term)
        {
           try
            {
               TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->WaitForDTMFAsync(term = {1})", _deviceNumber , term.ToString());

                if (IsCurrentCCOFree)
                {
                    return (int)TWSErrorCode.E_NOCALLPENDING;
                }

                if (_mediaControl != null)
                {
                    if (_mediaControl.WaitForDTMFAsync(term) < 0)
                        return -2000;
                    else
                        return (int)TWSErrorCode.E_OK;
                }
                else
                    return (int)TWSErrorCode.E_DEVICENOTCONNECT;

            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->WaitForDTMFAsync(): {0}", e.Message);
                return (int)TWSErrorCode.E_FAIL;
            }
        }


        /// <summary>
        /// Stops digit collection. Only when the control accepts does it clear _stopPlayByRecvDTMF,
        /// so a play is no longer marked to end on a key press until StartPlay sets the flag again.
        /// </summary>
        public int StopDTMFAsync()
        {
            try
            {

                TWS_Logger.ClTrace.WriteLine("{0} - CMediaRoom->StopDTMFAsync()", _deviceNumber);

                if (IsCurrentCCOFree)
                {
                    return (int)TWSErrorCode.E_NOCALLPENDING;
                }
                if (_mediaControl != null)
                {
                    if (_mediaControl.StopGetDigits(string.Empty) < 0)
                        return -2000;
                    else
                        _stopPlayByRecvDTMF = false;
                    return (int)TWSErrorCode.E_OK;
                }
                else
                    return (int)TWSErrorCode.E_DEVICENOTCONNECT;

            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->StopDTMFAsync(): {0}", e.Message);
                return (int)TWSErrorCode.E_FAIL;
            }
        }

        /// <summary>
        /// Mutes or unmutes the microphone of _currentConferenceId, not of the active connection. A
        /// control result below zero gives -2000, and a missing control gives E_DEVICENOTCONNECT.
        /// </summary>
        public int MuteMicrophone(bool bMute)
        {
            int retValue = (int)TWSErrorCode.E_OK;
            try
            {
                TWS_Logger.ClTrace.WriteLine("{0} - (mute={1})", _deviceNumber, bMute);

                if (_mediaControl != null)
                {
                    if (_mediaControl.MuteMicrophone(_currentConferenceId, bMute) < 0)
                        retValue = -2000;
                }
                else
                    retValue = (int)TWSErrorCode.E_DEVICENOTCONNECT;

                return retValue;
            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}",e.Message );
                return (int)TWSErrorCode.E_FAIL;
            }
        }

        /// <summary>
        /// Mutes or unmutes the speaker of _currentConferenceId, with the same codes as
        /// MuteMicrophone.
        /// </summary>
        public int MuteSpeaker(bool bMute)
        {
            int retValue = (int)TWSErrorCode.E_OK;
            try
            {
                TWS_Logger.ClTrace.WriteLine("{0} - (mute={1})", _deviceNumber, bMute);

                if (_mediaControl != null)
                {
                    if (_mediaControl.MuteSpeaker(_currentConferenceId, bMute) < 0)
                        retValue = -2000;
                }
                else
                    retValue = (int)TWSErrorCode.E_DEVICENOTCONNECT;

                return retValue;
            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}",e.Message );
                return (int)TWSErrorCode.E_FAIL;
            }
        }

        /// <summary>
        /// Mutes or unmutes the receive side of the active connection rather than the conference. A
        /// refusal gives -2000.
        /// </summary>
        public int MuteChannel(bool bMute)
        {
            int retValue = (int)TWSErrorCode.E_OK;
            try
            {
                TWS_Logger.ClTrace.WriteLine("{0} - (toMute={1})", _deviceNumber, bMute);

                if (_mediaControl != null)
                {
                    if (_mediaControl.MuteChannelReceiver(CurrentCco.GetActiveConnectionId(), bMute) < 0)
                        retValue = -2000;
                }
                else
                    retValue = (int)TWSErrorCode.E_DEVICENOTCONNECT;

                return retValue;
            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("{0}", e.Message);
                return (int)TWSErrorCode.E_FAIL;
            }
        }

        /// <summary>
        /// Adds video to the active connection. _currentVideoWork becomes dwVideoAdded only when
        /// the control accepts; on refusal it keeps its previous value and -2000 is returned.
        /// </summary>
        public int AddVideoOnCall()
        {
            int retValue = (int)TWSErrorCode.E_OK;
            try
            {
                TWS_Logger.ClTrace.WriteLine("{0}", _deviceNumber);

                if (_mediaControl != null)
                {
                    if (_mediaControl.AddVideoOnCall(CurrentCco.GetActiveConnectionId()) < 0)
                        retValue = -2000;
                    else
                        _currentVideoWork = EDeviceWorkType.dwVideoAdded;
                }
                else
                    retValue = (int)TWSErrorCode.E_DEVICENOTCONNECT;

                return retValue;
            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}",e.Message );
                return (int)TWSErrorCode.E_FAIL;
            }
        }
        /// <summary>
        /// Removes video from the active connection. On success it resets _currentVideoWork to
        /// dwNone and then calls onCCoVideoFree with a null argument; on refusal the state is left
        /// as it was.
        /// </summary>
        public int StopVideoOnCall()
        {
            int retValue = (int)TWSErrorCode.E_OK;
            try
            {
                TWS_Logger.ClTrace.WriteLine("{0}", _deviceNumber);

                if (_mediaControl != null)
                {
                    if (_mediaControl.StopVideoOnCall(CurrentCco.GetActiveConnectionId()) < 0)
                        retValue = -2000;
                    else
                    {
                        _currentVideoWork = EDeviceWorkType.dwNone;
                        onCCoVideoFree(null);
                    }
                }
                else
                    retValue = (int)TWSErrorCode.E_DEVICENOTCONNECT;

                return retValue;
            }
            catch (Exception e)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}", e.Message);
                return (int)TWSErrorCode.E_FAIL;
            }
        }
        #endregion
        #endregion
    }
}
