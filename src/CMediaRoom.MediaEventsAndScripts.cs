/*
 * Handles call-control (CCo) and media device events for one media room. The play, record, DTMF
 * and conference handlers store the latest event and work state, then set the matching wait handle
 * (voice, DTMF or conference) together with _evtANYEvent so that blocked waiters wake and read it.
 * When a CCo is freed, the room waits for any record conversion and play stop, passes the CCo to a
 * running script and, if CCoState is CCoFree, unbooks itself and clears its per-call state. On a
 * connected call a manual or default script is chosen and run on a background thread through
 * ICScript, with this room as its device; _canStartScript blocks a second start while one runs.
 * Answering goes through _genericMonitor, and can wait on _queueAnyEvt for the Established event
 * under a registered wait id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime;
using System.IO;

using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Context;
using TWS_Logger;
using TWS_ApplicationsController;
using TWS_Interfaces;
using Telvirex.TWS.Tools;
using Telvirex.Script;

namespace Telvirex.TWS.MediaService
{
    public partial class CMediaRoom : MarshalByRefObject, IGenericMediaDeviceInterface
    {
        #region CCo Events
        /// <summary>
        /// Free
        /// </summary>
        private void onCCoFree(CGenericCCo cco)
        {
            // Releases the room after its call ends: it finishes pending media work, wakes every
            // flagged waiter, notifies the script and, when the CCo is really free, resets booking
            // and per-call state.
            TWS_Logger.ClTrace.WriteLine("({0}) - start", _deviceNumber);

            // A free for a CCo other than the current one is ignored; a null cco, or no current
            // CCo, goes on to the release steps.
            if (cco != null && CurrentCco != null && CurrentCco.m_ccoId != cco.m_ccoId)
            {
                return;
            }

            // Waits up to 5 s each for a record conversion and a play stop, so at most 10 s in
            // all. onRecordStarted and onPlayStarted reset these handles and the stop handlers set
            // them. The WaitOne results are ignored, so a timeout just continues.
            _evtRecordConverted.WaitOne(5000, true);
            _evtPlayStopped.WaitOne(5000, true);

            // A recording still marked active after the wait is closed by pushing a GVE_StopRecord
            // device event, which lets its file be stopped before the room is reused.
            if (_currentRecWork == EDeviceWorkType.isRecording)
            {
                TWS_Logger.ClTrace.WriteLine("({0}) - StopRecord because isRecording", _deviceNumber);
                OnMediaDeviceEvent(new CGenericMediaDeviceEvent(EGenericVoiceEvent.GVE_StopRecord));
            }
            // CurrentCco takes the freed cco here; it is set to null further down only when
            // CCoState turns out to be CCoFree.
            CurrentCco = cco;

            // m_isTheCCoFreeAndConferenceLeaved is set only when a conference id is held and
            // LeaveConference returns 0; on a non-zero result the flag is left as it was.
            if (!String.IsNullOrEmpty(_currentConferenceId) && LeaveConference(_currentConferenceId, true) == 0)
            {
                m_isTheCCoFreeAndConferenceLeaved = true;
            }

            TWS_Logger.ClTrace.WriteLine("({0}) - evtInternalCallEvent.SET()", _deviceNumber);
            // The internal call event is signalled on every free that passes the id check, while
            // the voice, conference and DTMF events below are set only for the waiters flagged as
            // waiting.
            _evtInternalCallEvent.Set();
            _evtANYEvent.Set();

            if (_waitingVoiceEvt)
            {
                // The current event is set to null before the signal, so a woken voice waiter
                // finds no media event for the call that went away.
                _currentMediaEvt = null;
                TWS_Logger.ClTrace.WriteLine("({0}) - evtVoiceEvent.SET()", _deviceNumber);
                _evtVoiceEvent.Set();
                _evtANYEvent.Set();
            }

            if (_waitingConferenceEvt)
            {
                _currentConferenceEvt = null;
                TWS_Logger.ClTrace.WriteLine("({0}) - evtConfEvent.SET()", _deviceNumber);
                _evtConfEvent.Set();
                _evtANYEvent.Set();
            }

            if (_waitingDTMFEvt)
            {
                // The DTMF waiter is also woken with _currentMediaEvt cleared, not
                // _currentDTMFEvt, which is cleared later only on a full free.
                _currentMediaEvt = null;
                TWS_Logger.ClTrace.WriteLine("({0}) - evtDTMFEvent.SET()", _deviceNumber);
                _evtDTMFEvent.Set();
                _evtANYEvent.Set();
            }

            // _onMediaEventDelegate exists only while StartDllThread or StartDllVISThread runs a
            // script, so the script learns of the free through its onMediaDeviceEvent.
            if (_onMediaEventDelegate != null && cco != null)
            {
                _onMediaEventDelegate(cco);
            }

            // The WaitOne inside the log call runs every time and blocks for up to 10 s for the
            // consultation event; its result is only logged, and CCoState is read after the wait.
            TWS_Logger.ClTrace.WriteLine("Consultation Event signaled={0} - state={1}", _evtWaitConsultationCallEvent.WaitOne(10000, true), CCoState);

            // Only the CCoFree state unbooks the room; in any other state the accept filters,
            // CurrentCco and the event queue are kept for the call still in progress.
            if (CCoState == ECCoState.CCoFree)
            {
                //// Media device is no more booked and can be assigned again to another application
                _acceptFrom = string.Empty;
                _acceptFrom2 = string.Empty;
                _currentWaitEventId = string.Empty;
                _manualScriptType = EScriptType.NoScript;

                // UnBookedMediaRoom runs on its own thread while this thread sleeps
                // FreeBookingDeviceTimeOut ms, and only after that sleep is the remaining call
                // state cleared.
                Thread myThread1 = new Thread(UnBookedMediaRoom);
                myThread1.Start();
                Thread.Sleep(FreeBookingDeviceTimeOut); //Besoin de ce sleep pour le moment pour les mediadevice IVR afin d'attendre le freeScript
                
                _tmpApp = string.Empty;

                _connectionClearedCauseOfMediaDeviceDialog = false;

                CurrentCco = null;


                _currentDTMFEvt = null;
                _currentMediaEvt = null;
                _currentRTPEvt = null;
                _currentRecWork = EDeviceWorkType.NoWork;
                _currentPlayWork = EDeviceWorkType.NoWork;
                _currentFilePlayed = string.Empty;

                // The any-event queue is emptied under its own lock so events from the finished
                // call are not read by the next booking.
                lock (_queueAnyEvt)
                {
                    if (_queueAnyEvt != null)
                    {
                        _queueAnyEvt.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Free
        /// </summary>
        private void onCCoVideoFree(CGenericCCo cco)
        {
            // Releases the video booking only when no video work is running; during video work the
            // call does nothing. It uses the same unbook thread and sleep as onCCoFree.
            TWS_Logger.ClTrace.WriteLine("({0}) - start", _deviceNumber);

            if (_currentVideoWork == EDeviceWorkType.NoWork)
            {
                _acceptVideoFrom = string.Empty;

                Thread myThread1 = new Thread(UnBookedMediaRoom);
                myThread1.Start();
                Thread.Sleep(FreeBookingDeviceTimeOut); //Besoin de ce sleep pour le moment pour les mediadevice IVR afin d'attendre le freeScript

                _currentVideoCco = null;
                _currentVideoWork = EDeviceWorkType.NoWork;
            }
        }

        /// <summary>
        /// StartPlay
        /// </summary>
        private void onPlayStarted(CGenericMediaDeviceEvent mediaEvt)
        {
            // Marks the room as playing and wakes voice waiters with the start event.
            // _evtPlayStopped is reset last so a later onCCoFree waits until onPlayStopped sets it
            // again.
            _currentPlayWork = EDeviceWorkType.isPlaying;
            _currentMediaEvt = mediaEvt;
            TWS_Logger.ClTrace.WriteLine("evtVoiceEvent.SET()");
            _evtVoiceEvent.Set();
            _evtANYEvent.Set();
            _evtPlayStopped.Reset();
        }

        /// <summary>
        /// StartRecord
        /// </summary>
        private void onRecordStarted(CGenericMediaDeviceEvent mediaEvt)
        {
            // Marks the room as recording; onRecordStopped converts the file only in this state.
            // Resetting _evtRecordConverted makes onCCoFree wait for that conversion.
            _currentRecWork = EDeviceWorkType.isRecording;
            _currentMediaEvt = mediaEvt;

            TWS_Logger.ClTrace.WriteLine("evtVoiceEvent.SET()");

            _evtVoiceEvent.Set();
            _evtANYEvent.Set();

            _evtRecordConverted.Reset();
        }

        /// <summary>
        /// StopPlay
        /// </summary>
        private void onPlayStopped(CGenericMediaDeviceEvent mediaEvt)
        {
            // _evtPlayStopped is set before the voice event, so the wait in onCCoFree is released
            // even when no voice waiter is present.
            _currentPlayWork = EDeviceWorkType.NoWork;
            _currentMediaEvt = mediaEvt;
            TWS_Logger.ClTrace.WriteLine("evtVoiceEvent.SET()");
            _evtPlayStopped.Set();

            _evtVoiceEvent.Set();
            _evtANYEvent.Set();
        }

        /// <summary>
        /// StopRecord
        /// </summary>
        private void onRecordStopped(CGenericMediaDeviceEvent mediaEvt)
        {

            // Closes a recording: it converts the WAV to the chosen type, stores its length in ms,
            // deletes the WAV when a conversion succeeded and then wakes voice waiters.
            string recordedFile = string.Empty;
            int conversionResult = 0;
            CFileConverter fileConverter;
            // An unset type falls back to MEDIAFILETYPESTORAGE and the field is reset to NoSet, so
            // a type chosen for one recording does not carry over to the next. Example: NoSet with
            // MEDIAFILETYPESTORAGE set to MP3 gives MP3.
            EMediaFileType fileType = (_currentMediaFileType == EMediaFileType.NoSet) ? MEDIAFILETYPESTORAGE : _currentMediaFileType;
            _currentMediaFileType = EMediaFileType.NoSet;

            _currentMediaEvt = mediaEvt;

            try
            {
                TWS_Logger.ClTrace.WriteLine("_currentRecWork=" + _currentRecWork.ToString());

                // Outside a recording the handler only stores the event and signals; no file is
                // touched and _lastRecordDuration keeps its old value.
                if (_currentRecWork == EDeviceWorkType.isRecording)
                {
                    fileConverter = new CFileConverter();
                    _evtRecordConverted.Reset();
                    _currentRecWork = EDeviceWorkType.NoWork;
                    // The duration is taken before conversion, so conversion time is not counted.
                    // Example: 12345.6 ms elapsed becomes 12346 after Convert.ToInt32 rounds.
                    TimeSpan dateRecordDuration = DateTime.Now - _dateStartRecord;

                    if (!string.IsNullOrEmpty(_currentFileRecorded))
                    {
                        if (fileType == EMediaFileType.MP3)
                        {
                            TWS_Logger.ClTrace.WriteLine("Convert WAV to MP3");
                            // The MP3 path is the WAV path with ".wav" replaced, so "rec1.wav"
                            // gives "rec1.mp3" next to the source file.
                            recordedFile = _currentFileRecorded.Replace(".wav", ".mp3");
                            // A non-zero result from the converter is logged; processing
                            // continues and the WAV is kept below.
                            if ((conversionResult = fileConverter.convertFile(_currentFileRecorded, recordedFile)) != 0)
                            {
                                TWS_Logger.ClTrace.WriteLine("Convert WAV to MP3 - fileConversionException");
                            }
                        }
                        else if (fileType == EMediaFileType.SPX)
                        {
                            TWS_Logger.ClTrace.WriteLine("Convert WAV to SPX");
                            recordedFile = _currentFileRecorded.Replace(".wav", ".spx");
                            if ((conversionResult = fileConverter.convertFile(_currentFileRecorded, recordedFile)) != 0)
                            {
                                TWS_Logger.ClTrace.WriteLine("Convert WAV to SPX - fileConversionException");
                            }
                        }
                    }
                    _lastRecordDuration = Convert.ToInt32(dateRecordDuration.TotalMilliseconds);
                    // Set once the conversion has returned, so a waiting onCCoFree proceeds only
                    // after the converted file is written or the attempt has failed.
                    _evtRecordConverted.Set();

                    try
                    {
                        // The source WAV is removed only once converted to another type (MP3,
                        // SPX); a WAV or unset type, or a failed conversion, keeps the recorded
                        // file.
                        if (fileType != EMediaFileType.WAV && fileType != EMediaFileType.NoSet && conversionResult == 0)
                        {
                            File.Delete(_currentFileRecorded);
                        }
                    }
                    catch (Exception ex)
                    {
                        TWS_Logger.CLogger.Error(ex);
                    }
                    // The recorded name is cleared, so a later stop with no new recording converts
                    // and deletes nothing.
                    _currentFileRecorded = string.Empty;
                    TWS_Logger.ClTrace.WriteLine("_lastRecordDuration = " + _lastRecordDuration + " ms");
                }
                TWS_Logger.ClTrace.WriteLine("evtVoiceEvent.SET()");
                _evtVoiceEvent.Set();
                _evtANYEvent.Set();
            }
            catch (Exception ex)
            {
                // On any error, every handle this method can set is still set, so waiters,
                // including the 5 s wait in onCCoFree, are not left to time out.
                TWS_Logger.ClTrace.WriteLine("Exception : {0}", ex.Message);
                _evtRecordConverted.Set();
                _evtVoiceEvent.Set();
                _evtANYEvent.Set();
            }
        }

        /// <summary>
        /// InBandDTMF
        /// </summary>
        private void onDTMFreceivedInband(CGenericMediaDeviceEvent mediaEvt)
        {
            // Stores the in-band digit as the current DTMF event, adds it to the DTMF queue and
            // then wakes DTMF and any-event waiters.
            TWS_Logger.ClTrace.WriteLine("onDTMFreceivedInband() -> DTMF = {0}", mediaEvt._dtmfEvent);
            _currentDTMFEvt = mediaEvt;
            QueueDTMFEvent(_currentDTMFEvt);
            TWS_Logger.ClTrace.WriteLine("CMediaRoom->onDTMFreceivedInband() - evtDTMFEvent.SET()");
            _evtDTMFEvent.Set();
            _evtANYEvent.Set();
        }

        /// <summary>
        /// OutBandDTMF
        /// </summary>
        private void onDTMFreceivedOutband(CGenericDTMFEvent mediaEvt)
        {
            TWS_Logger.ClTrace.WriteLine("onDTMFreceivedOutband() -> DTMF = {0}", mediaEvt.dtmfEvent);
            // The out-of-band digit is wrapped in a media device event of type GMET_MediaInband,
            // so both DTMF paths queue events of one shape.
            _currentDTMFEvt = new CGenericMediaDeviceEvent(true, EGenericMediaDeviceEventType.GMET_MediaInband, mediaEvt.dtmfEvent);
            QueueDTMFEvent(_currentDTMFEvt);
            // When _stopPlayByRecvDTMF is set, a digit that arrives during playback stops the
            // play; with no play running the digit is only queued.
            if (_stopPlayByRecvDTMF == true)
            {
                if (_currentPlayWork == EDeviceWorkType.isPlaying)
                {
                    StopPlay();
                }
            }
            TWS_Logger.ClTrace.WriteLine("CMediaRoom->onDTMFreceivedOutband() - evtDTMFEvent.SET()");
            _evtDTMFEvent.Set();
            _evtANYEvent.Set();
        }
        #endregion

        #region Conference Related
        private void OnConferenceEvent(CGenericMediaDeviceEvent mediaEvt)
        {
            // The event is stored and queued before the null check, so a null event still reaches
            // the queue and still sets the conference handles at the end.
            _currentConferenceEvt = mediaEvt;
            QueueConferenceEvent(mediaEvt);

            if (mediaEvt != null)
            {
                switch (mediaEvt._confEvent)
                {
                    case EGenericConferenceEvent.GCO_ConferenceCreated:
                        // A created conference is added as a device under the current session room
                        // id; _isInConference is set for every conference and the private flag
                        // only for private ones.
                        AddConferenceDevice(_currentSessionRoomId, mediaEvt._conferenceId);

                        if (mediaEvt._isConferencePrivate)
                        {
                            _confereeInPrivateConference = true;
                        }
                        _isInConference = true;
                        break;

                    case EGenericConferenceEvent.GCO_ConferenceEnded:
                        // Ending clears _isInConference, and for a private conference also the
                        // private flag.
                        if (mediaEvt._isConferencePrivate)
                        {
                            _confereeInPrivateConference = false;
                            TWS_Logger.ClTrace.WriteLine("remove conf device _currentSessionRoomId=" + _currentSessionRoomId + " and _conferenceId=" + mediaEvt._conferenceId);
                        }
                        _isInConference = false;
                        break;

                    case EGenericConferenceEvent.GCO_ConferenceCreationFailure:
                        // A failed creation is recorded in the session id cache and passed to
                        // SetAutoResetEvtWaitForConferenceCreated for that conference id.
                        CConferenceSessionIdCache.Instance.SetSIPConferenceCreated(mediaEvt._conferenceId);
                        SetAutoResetEvtWaitForConferenceCreated(mediaEvt._conferenceId);
                        break;

                    case EGenericConferenceEvent.GCO_ParticipantRemoved:
                        TWS_Logger.ClTrace.WriteLine("remove conf device _currentSessionRoomId=" + _currentSessionRoomId + " and _conferenceId=" + mediaEvt._conferenceId);
                        // A removed participant drops the device for this room and that conference
                        // id, and the id is also removed from the wait events.
                        RemoveConferenceDevice(_currentSessionRoomId, mediaEvt._conferenceId);
                        RemoveConferenceIdFromWaitEvents(mediaEvt._conferenceId);
                        break;
                }
            }

            TWS_Logger.ClTrace.WriteLine("CMediaRoom->OnConferenceEvent() - evtConfEvent.SET()");
            _evtConfEvent.Set();
            _evtANYEvent.Set();
        }
        #endregion

        #region Private

        /// <summary>
        /// Maps a media device id to a call id, creating the map on first use. A null or empty
        /// device id is ignored, and an id already present is overwritten. Example: adding
        /// ("md1","c1") then ("md1","c2") leaves md1 mapped to c2.
        /// </summary>
        private void AddMediaDeviceIdCallId(string mediaDeviceId, string callId)
        {
            if (_mediaDeviceIdCallIdDic == null)
            {
                _mediaDeviceIdCallIdDic = new Dictionary<string, string>();
            }

            if (!string.IsNullOrEmpty(mediaDeviceId))
            {
                if (!_mediaDeviceIdCallIdDic.ContainsKey(mediaDeviceId))
                {
                    _mediaDeviceIdCallIdDic.Add(mediaDeviceId, callId);
                }
                else
                {
                    _mediaDeviceIdCallIdDic[mediaDeviceId] = callId;
                }
            }
        }

        /// <summary>
        /// Removes a device id from the map; a null or empty id or an id not in the map changes
        /// nothing, and a null map is first replaced by an empty one.
        /// </summary>
        private void RemoveMediaDeviceIdCallId(string mediaDeviceId)
        {
            if (_mediaDeviceIdCallIdDic == null)
            {
                _mediaDeviceIdCallIdDic = new Dictionary<string, string>();
            }

            if (!string.IsNullOrEmpty(mediaDeviceId))
            {
                if (_mediaDeviceIdCallIdDic.ContainsKey(mediaDeviceId))
                {
                    _mediaDeviceIdCallIdDic.Remove(mediaDeviceId);
                }
            }
        }
        #endregion

    }

    #region script

    public partial class CMediaRoom : MarshalByRefObject, IGenericMediaDeviceInterface
    {
        /// <summary>
        /// Creates the session room id once and returns it; while _sessionId stays set, later calls
        /// return the same id. The format is the device number length, "-", the device number, "-",
        /// a new GUID, ":", DeviceGuid, ":", _roomId. Example: device "1234" gives
        /// "4-1234-&lt;guid&gt;:&lt;device guid&gt;:&lt;room&gt;", where 4 tells how many
        /// characters the device number takes.
        /// </summary>
        public string GetNewId()
        {
            try
            {
                if (string.IsNullOrEmpty(_sessionId))
                {
                    _sessionId = Guid.NewGuid().ToString();
                    _currentSessionRoomId = _deviceNumber.Length.ToString() + "-" + _deviceNumber + "-" + _sessionId + ":" + DeviceGuid + ":" + _roomId;
                }

                return _currentSessionRoomId;
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}", ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the current session room id without creating one, so before GetNewId it gives
        /// whatever _currentSessionRoomId holds.
        /// </summary>
        public string GetId()
        {
            try
            {
                return _currentSessionRoomId;
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine("Exception : {0}", ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Called when a script starts: it clears _canStartScript, which makes
        /// StartScriptOnCallEvent return early until OnScriptStopped runs.
        /// </summary>
        public void OnScriptStarted()
        {
            try
            {
                SetLastDeviceAction(false);
                _canStartScript = false;
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->OnScriptStarted(): {0}", ex.Message);
            }

        }

        /// <summary>
        /// Sets _canStartScript again so the next connected call can start a script.
        /// </summary>
        public void OnScriptStopped()
        {
            try
            {
                _canStartScript = true;
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->OnScriptStarted(): {0}", ex.Message);
            }
        }

        /// <summary>
        /// Stores a manual script that StartScriptOnCallEvent prefers to the default one while its
        /// type is not NoScript. onCCoFree resets the type to NoScript on a full free, so the
        /// setting lasts for one booking. _manualScriptParam is not set here.
        /// </summary>
        public void SetDeviceScript(EScriptStartEvent ScriptEvent, EScriptType ScriptType, string ScriptFile)
        {
            try
            {
                _manualScriptType = ScriptType;
                _manualScriptEvent = ScriptEvent;
                _manualScriptFile = ScriptFile;
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine("Exception CMediaRoom->SetDeviceScript({1}, {2}, {3}): {0}", ex.Message, ScriptEvent, ScriptType, ScriptFile);
            }
        }

        /// <summary>
        /// Starts a script when the first connection of a CCo is Connected and its direction
        /// matches the start event. It returns silently when a script is running, the cco or its
        /// first connection is null, it has no connections, or _verificationForScriptList refuses
        /// it.
        /// </summary>
        public void StartScriptOnCallEvent(CGenericCCo cco)
        {
            try
            {
                TWS_Logger.ClTrace.WriteLine("StartScriptOnEvent() ------------> m_Started");

                if (_canStartScript == false)
                {
                    return;
                }

                if (cco == null)
                {
                    return;
                }

                if (cco.m_Connections.Length == 0)
                {
                    return;
                }

                // Only the first connection is checked; its state and direction alone decide
                // whether a script starts.
                CGenericConnection connection = cco.m_Connections[0];
                if (connection == null)
                {
                    return;
                }

                if (_verificationForScriptList.Authorized(cco) == false)
                {
                    return;
                }

                // The manual script wins whenever one is set; the default is used only with no
                // manual type. Example: default event OnCIN with an outgoing connected call starts
                // nothing, since only OnCOUT matches outgoing.
                if(_manualScriptType != EScriptType.NoScript)
                {
                    switch (connection.m_currentState)
                    {
                        case EConnectionState.Connected:
                            if (_manualScriptEvent == EScriptStartEvent.OnCIN || _manualScriptEvent == EScriptStartEvent.OnCOUT) 
                            {
                                if (connection.m_connectionDirection == EConnectionDirection.DIRECTION_INCOMING && _manualScriptEvent == EScriptStartEvent.OnCIN)
                                {
                                    StartScript(_manualScriptType, _manualScriptFile, _manualScriptParam);
                                }
                                if (connection.m_connectionDirection == EConnectionDirection.DIRECTION_OUTGOING && _manualScriptEvent == EScriptStartEvent.OnCOUT)
                                {
                                    StartScript(_manualScriptType, _manualScriptFile, _manualScriptParam);
                                }
                            }
                            break;
                    }
                }
                else
                {
                    if(_defaultScriptType != EScriptType.NoScript)
                    {
                        switch (connection.m_currentState)
                        {
                            case EConnectionState.Connected:
                                if (_defaultScriptEvent == EScriptStartEvent.OnCIN || _defaultScriptEvent == EScriptStartEvent.OnCOUT) 
                                {
                                    if (connection.m_connectionDirection == EConnectionDirection.DIRECTION_INCOMING && _defaultScriptEvent == EScriptStartEvent.OnCIN)
                                    {
                                        StartScript(_defaultScriptType, _defaultScriptFile, _defaultScriptParam);
                                    }
                                    if (connection.m_connectionDirection == EConnectionDirection.DIRECTION_OUTGOING && _defaultScriptEvent == EScriptStartEvent.OnCOUT)
                                    {
                                        StartScript(_defaultScriptType, _defaultScriptFile, _defaultScriptParam);
                                    }
                                }
                                break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine("Exception {0}", ex.Message);
            }
        }

        /// <summary>
        /// Starts only TWS_Script types, on a background thread, and returns at once. NoScript,
        /// EntryPointScript and any other type start nothing.
        /// </summary>
        public void StartScript(EScriptType ScriptType, string ScriptFile, string ScriptParameters)
        {
            TWS_Logger.ClTrace.WriteLine("Device: {0} app: {1}", _deviceNumber, _tmpApp);

            try
            {
                if (ScriptType == EScriptType.NoScript)
                {
                    return;
                }

                if (ScriptType == EScriptType.EntryPointScript)
                {
                    return;
                }

                if (ScriptType == EScriptType.TWS_Script)
                {
                    Thread myThread;

                    // "TWS-MAL" runs the DLL-based thread; every other app goes to the VIS thread,
                    // which only runs a script for "TWS-VIS". Each thread runs the script given
                    // here, with its parameters.
                    if (_tmpApp == "TWS-MAL")
                    {
                        myThread = new Thread(() => StartDllThread(ScriptType, ScriptFile, ScriptParameters));
                    }
                    else
                    {
                        myThread = new Thread(() => StartDllVISThread(ScriptParameters));
                    }

                    if (myThread != null)
                    {
                        myThread.IsBackground = true;
                        myThread.Start();
                    }
                  
                }
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine("StartScript Exception:{0}", ScriptFile);
                TWS_Logger.ClTrace.WriteLine("Exception:{0}", ex.Message);
            }

        }

        /// <summary>
        /// Builds the parameter string passed to a DLL script and fills the _scriptParm fields on
        /// the way. The contact is looked up by User2 when one is set, falling back to User1;
        /// otherwise by User1 only.
        /// </summary>
        private string GetParamsForScript()
        {
            string Parameters = "";
            _scriptParmDevice = _deviceNumber;
            _scriptParmUser1 = _contactNber;
            _scriptParmUser1Guid = _contactGuid;
            _scriptParmUser2 = _contact2Nber;
            _scriptParmUser2Guid = _contact2Guid;
            _scriptParmUserGuid = _userGuid;
            _scriptParmDomainGuid = _domainGuid;

            string phonenumber;
            CContact[] contacts;

            if (string.IsNullOrEmpty(_scriptParmUser2) == true)
            {
                phonenumber = _scriptParmUser1;
                contacts = CContext.Controllers.Contacts.GetByPhoneNumber(phonenumber, _scriptParmDomainGuid);

            }
            else
            {
                phonenumber = _scriptParmUser2;
                contacts = CContext.Controllers.Contacts.GetByPhoneNumber(phonenumber, _scriptParmDomainGuid);
                if(contacts == null ||  contacts.Length <= 0)
                {
                    // The fallback lookup for User1 passes false as an extra argument, unlike the
                    // User2 lookup.
                    phonenumber = _scriptParmUser1;
                    contacts = CContext.Controllers.Contacts.GetByPhoneNumber(phonenumber, _scriptParmDomainGuid, false);
                }
                    
             }

            // The first matching contact's Guid replaces the _userGuid copied above; with no match
            // UserGuid becomes empty.
            if (contacts != null && contacts.Length > 0)
            {
                _scriptParmUserGuid = contacts[0].Guid;
            }
            else
            {
                _scriptParmUserGuid = string.Empty;
            }

            if (_currentDir == EConnectionDirection.DIRECTION_INCOMING)
            {
                _scriptParmCnDir = "cin";
            }
            else
            {
                _scriptParmCnDir = "cout";
            }

            // Semicolon-separated key=value pairs, for example
            // "Device=201;State=...;CnDir=cin;User1=...;User2=;...;Id=<session room id>". State
            // comes from _scriptParmState, which this method does not set.
            Parameters = "Device=" + _scriptParmDevice + ";State=" + _scriptParmState + ";CnDir=" + _scriptParmCnDir
                + ";User1=" + _scriptParmUser1 + ";User2=" + _scriptParmUser2 + ";User1Guid=" + _scriptParmUser1Guid
                + ";User2Guid=" + _scriptParmUser2Guid + ";UserGuid=" + _scriptParmUserGuid + ";DomainGuid=" + _scriptParmDomainGuid + ";Id=" + _currentSessionRoomId;

            TWS_Logger.ClTrace.WriteLine("StartDllThread({0}) - app = {1} - parameter = {2} ", _deviceNumber, _tmpApp, Parameters);

            return Parameters;
        }

        /// <summary>
        /// Runs a DLL script to its end on the thread started by StartScript. With a script file it
        /// loads the DLL through CScriptFactory; without one, "TWS-MAL" gets the built-in mail
        /// script. While the script runs the room is booked, further starts are blocked, and CCo
        /// releases reach the script.
        /// </summary>
        public void StartDllThread(EScriptType ScriptType, string ScriptFile, string ScriptParameters)
        {
            try
            {
                ICScript cscript = null;
                TWS_Logger.ClTrace.WriteLine("StartDllThread({0})", _deviceNumber);
                string parameters = GetParamsForScript();

                // ----- begin add 18/08/15 
                if (_tmpApp != CApplicationInfo.TWS_MAL.ShortName)
                {
                    var app = CApplicationInfo.GetApplicationByShortName(_tmpApp);

                    var query = from obj in CContext.Database.Queryable<CScript>()
                                where obj.ApplicationGuid == app.Guid && obj.DomainGuid == _domainGuid
                                select obj;

                    var script = query.FirstOrDefault();

                    var engine = new CScript();

                }
                // ----- end add 18/08/15 

                if (string.IsNullOrEmpty(ScriptFile) == false && ScriptType == EScriptType.TWS_Script)
                {
                    // The script file is "<dll path>;<entry>"; a value without ";" makes
                    // info[1] throw, which the outer catch only logs.
                    var info = ScriptFile.Split(";".ToCharArray());

                    //Load (if not already done) the Script ex : Installation_Script.dll
                    if (File.Exists(info[0]))  // ----- begin update 18/08/15
                    {
                        string scriptPath;

                        // The factory is rooted at the DLL's own directory, and the part after ";"
                        // names the entry passed to Create.
                        scriptPath = Path.GetDirectoryName(info[0]);
                        TWS_Logger.ClTrace.WriteLine("StartDllThread({0}) - create CScript {1}", _deviceNumber, info[0]);
                        CScriptFactory factory = new CScriptFactory(scriptPath);
                        cscript = factory.Create(info[0], info[1]);
                    }
                    else
                    {
                        TWS_Logger.ClTrace.WriteLine("StartDllThread entry point not found ({0}, File = {1}) ------------>", _deviceNumber, info[0]);
                        return;
                    }
                }
                else
                {
                    TWS_Logger.ClTrace.WriteLine("StartDllThread({0}) - app = {1} - tmpApp = {2}", _deviceNumber, _app, _tmpApp);
                    //-------
                    // TWS-MAL
                    //-------
                    if (_tmpApp == "TWS-MAL")
                    {
                        cscript = new TWS_MailServerMainScript();
                    }
                }

                // With no script built, the block is skipped but OnScriptStopped still runs,
                // leaving _canStartScript true.
                if (cscript != null)
                {
                    // The room is booked and the booking timeout started with 10000 before the
                    // script begins.
                    IsDeviceBooked = true;
                    BookingDeviceTimeoutStart(10000);

                    OnScriptStarted();
                    object version = cscript.getVersion();
                    TWS_Logger.ClTrace.WriteLine("Telvirex.Script.CScript({0}) ------------>", version.ToString());

                    // From here until it is cleared after the script, onCCoFree forwards freed
                    // CCos to the script's onMediaDeviceEvent.
                    _onMediaEventDelegate = new OnMediaEventDelegate(cscript.onMediaDeviceEvent);

                    try
                    {
                        // The given parameters come before the computed ones in the parameter
                        // string.
                        cscript.StartScript(ScriptParameters + ";" + parameters, this);
                    }
                    catch (Exception ex)
                    {
                        TWS_Logger.ClTrace.WriteLine("cscript.StartScript()->Exception: {0}", ex.Message);
                    }

                }
                // After cscript.StartScript returns or throws, starts are allowed again and the
                // delegate is dropped, so onCCoFree stops calling into the finished script.
                OnScriptStopped();
                _onMediaEventDelegate = null;
                TWS_Logger.ClTrace.WriteLine("StartDllThread End({0}) ------------>", _deviceNumber);
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine("Exception StartDllThread: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Runs the built-in conference script when _app, not _tmpApp, is "TWS-VIS"; for any other
        /// app nothing runs and only OnScriptStopped follows. It receives just the given
        /// parameters, without the ones GetParamsForScript builds.
        /// </summary>
        public void StartDllVISThread(string ScriptParameters)
        {
            try
            {

                var cscript = default(ICScript);

                TWS_Logger.ClTrace.WriteLine("({0}) - app = {1} - tmpApp = {2}", _deviceNumber, _app, _tmpApp);


                // -------
                // TWS-VIS
                // -------
                if (_app == "TWS-VIS")
                {
                    cscript = new TWS_ScriptCNF();
                }

                if (cscript != null)
                {
                    IsDeviceBooked = true;
                    BookingDeviceTimeoutStart(10000);

                    OnScriptStarted();
                    object version = cscript.getVersion();
                    TWS_Logger.ClTrace.WriteLine("Telvirex.Script.CScript({0}) ------------>", version.ToString());

                    _onMediaEventDelegate = new OnMediaEventDelegate(cscript.onMediaDeviceEvent);

                    try
                    {
                        cscript.StartScript(ScriptParameters, this);
                    }
                    catch (Exception ex)
                    {
                        TWS_Logger.CLogger.Error(ex);
                    }
                }
                OnScriptStopped();
                _onMediaEventDelegate = null;
                TWS_Logger.ClTrace.WriteLine("End({0}) ------------>", _deviceNumber);
            }
            catch (Exception ex)
            {
                TWS_Logger.CLogger.Error(ex);
            }
        }
        #endregion
    }

    #region Media
    // Méthode AnswerCall
    public partial class CMediaRoom : MarshalByRefObject, IGenericMediaDeviceInterface
    {
        /// <summary>
        /// 
        /// AnswerCallQueued
        /// 
        /// </summary>
        /// <returns></returns>
        public int AnswerCallQueued()
        {
            // Answers the active connection of CurrentCco through the monitor and returns its
            // code. No monitor gives EV_OutOfService, and an exception gives EV_InvalidOperation.
            int lngReturn = (int)TWS_Constants.EError.EV_Error;

            try
            {
                if (_genericMonitor != null)
                {
                    lngReturn = _genericMonitor.AnswerCall(CGenericCCo.GetActiveConnectionId(CurrentCco), _deviceNumber);
                }
                else
                {
                    lngReturn = (int)TWS_Constants.EError.EV_OutOfService;
                }

                TWS_Logger.ClTrace.WriteLine("(dev={0}) - return = {1}", _deviceNumber, ((TWS_Constants.EError)lngReturn).ToString());
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine("Exception (): {0}", ex.Message);
                lngReturn = (int)TWS_Constants.EError.EV_InvalidOperation;
            }

            return lngReturn;
        }


        /// <summary>
        /// AnswerCallQueuedAndWaitForEstablished
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public int AnswerCallQueuedAndWaitForEstablished(int timeout)
        {
            // Answers and waits up to timeout for the Established event. It needs a session room
            // id from GetNewId; without one it returns EV_OutOfService before registering
            // anything.
            if (string.IsNullOrEmpty(_currentSessionRoomId) == true)
            {
                return (int)TWS_Constants.EError.EV_OutOfService;
            }

            // The wait id is "internal" plus the first five characters of the session room id.
            // Example: "4-1234-..." gives "internal4-123".
            _currentWaitEventId = "internal" + _currentSessionRoomId.Substring(0, 5);
            // Registration is done before AnswerCall, so every return below, EV_OutOfService
            // included, goes through the finally block that undoes it.
            _queueAnyEvt.Register(_deviceGuid, _currentWaitEventId);

            try
            {
                int lngReturn = (int)TWS_Constants.EError.EV_Error;

                CGenericMediaDeviceEvent[] evts;

                if (_genericMonitor != null)
                {
                    TWS_Logger.ClTrace.WriteLine("(dev={0}, timeout={1}) AnswerCall", _deviceNumber, timeout);
                    lngReturn = _genericMonitor.AnswerCall(CGenericCCo.GetActiveConnectionId(CurrentCco), _deviceNumber);
                }
                else
                {
                    return (int)TWS_Constants.EError.EV_OutOfService;
                }

                if (lngReturn != (int)TWS_Constants.EError.EV_Success)
                {
                    TWS_Logger.ClTrace.WriteLine("(dev={0}, timeout={1}) - return = {2}", _deviceNumber, timeout, ((TWS_Constants.EError)lngReturn).ToString());
                    // A failed answer returns the monitor's code at once, without waiting for any
                    // event.
                    return lngReturn;
                }

                
                // Waits for an audio call to reach Established, reading events through the
                // registered wait id.
                evts = waitForCallEventInternal((int)EClass.cdAudioCall, EConnectionState.Established, timeout, _currentWaitEventId);
                // A null result, or a last event that is a failed GMET_Call, gives EV_NoAnswer.
                // Example: a successful final call event keeps EV_Success, and an empty array also
                // keeps it.
                if (evts == null || (evts.Length > 0 && evts[evts.Length - 1] != null && evts[evts.Length - 1]._success == false && evts[evts.Length - 1]._eventType == EGenericMediaDeviceEventType.GMET_Call))
                {
                    lngReturn = (int)EError.EV_NoAnswer;
                }

                // ----
                // Cause du besoin de l'évènement :
                // Il faut indiquer au script en attente qu'il faut répondre, que c'est un port recevant une exception
                // C'est pourquoi l'event waitAnswerEvt définit le flag d'exception à true et que l'on renvoi -1000
                //
                if (evts != null && evts.Length > 0 && evts[evts.Length-1] != null && evts[evts.Length - 1]._eventType != EGenericMediaDeviceEventType.GMET_Call) //--- cann notifié
                {
                    lngReturn = -1000;
                }

                // -1000 has no EError name, so the cast prints the number itself in this log line.
                TWS_Logger.ClTrace.WriteLine("end(dev={0}, timeout={1}) - return = {2}", _deviceNumber, timeout, ((TWS_Constants.EError)lngReturn).ToString());

                return lngReturn;
            }
            catch (Exception ex)
            {
                TWS_Logger.ClTrace.WriteLine("Exception (timeout={1}): {0}", ex.Message, timeout);

                return (int)TWS_Constants.EError.EV_InvalidOperation;
            }
            finally
            {
                // The wait id is unregistered and cleared on every return, a failed answer
                // included.
                _queueAnyEvt.Unregister(_deviceGuid, _currentWaitEventId);
                _currentWaitEventId = string.Empty;
            }
        }
    }
    #endregion
}
