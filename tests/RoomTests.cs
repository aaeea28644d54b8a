/*
 * Tests drive CMediaRoom through conferences, booking, scripts, event delivery and device control,
 * with rooms supplied by CTestRooms and a PBX that takes text commands and returns reply strings.
 * Results are checked through return codes, the process-wide session and conference caches, the
 * service's trace file and the rooms' console text. Each test instance records the trace file's
 * length when it is built, so Trace() reads only what was written during that test. Every session
 * and conference the test registers is listed and removed from the shared caches in Dispose, which
 * xUnit calls after each test. Calls and timers run on other threads, so most checks poll with
 * WaitUntil.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.MediaService;
using TWS_Constants;
using TWS_Context;
using Xunit;

namespace MediaService.Tests
{
    /// <summary>
    /// Conferences, booking and session, scripts, events to applications and the device, on fresh
    /// rooms for each test.
    /// </summary>
    public class RoomTests : IDisposable
    {
        /// <summary>
        /// Domain id used for every session, conference and settings lookup; the settings test
        /// expects configured values for it and only defaults for any other id.
        /// </summary>
        private const string Domain = "d0a1b2c3-0000-4000-8000-000000000001";
        private static readonly string TraceFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MediaService.trace.log");

        private readonly CTestRooms _rooms = new CTestRooms();
        /// <summary>
        /// Byte offset where this test's part of the trace begins. If the file holds 10,000 bytes
        /// at construction, Trace seeks to 10,000; with no file yet it starts at 0 and reads
        /// everything.
        /// </summary>
        private readonly long _traceStart = File.Exists(TraceFile) ? new FileInfo(TraceFile).Length : 0;
        /// <summary>
        /// Session keys registered through Session(); Dispose removes each from the shared cache so
        /// the next test's rooms start without them.
        /// </summary>
        private readonly List<string> _sessions = new List<string>();
        /// <summary>
        /// Conference ids to drop in Dispose. Ids the service creates on its own, such as a private
        /// conference or a script's conference, must be added here by the test itself.
        /// </summary>
        private readonly List<string> _conferences = new List<string>();

        private static CSessionDeviceIDCache Sessions
        {
            get { return CSessionDeviceIDCache.Instance; }
        }

        private static CConferenceSessionIdCache Conferences
        {
            get { return CConferenceSessionIdCache.Instance; }
        }

        public void Dispose()
        {
            // Sessions are removed while holding the cache instance's monitor; conferences below
            // are removed without it.
            lock (Sessions)
            {
                _sessions.ForEach(k => Sessions.Remove(k));
            }
            // The list can hold ids a test has already seen dropped, for example after
            // LeaveConference or a booking timeout.
            _conferences.ForEach(c => Conferences.RemoveConferenceId(c));
        }

        #region Helpers

        /// <summary>
        /// Checks the condition, then sleeps 50 ms between checks until it holds or the deadline
        /// passes. The condition is checked once more after the last sleep, so one that turns true
        /// just before the deadline still counts. A 4000 ms timeout allows about 80 checks.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, int timeout)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// What the service traced since the test began (what the stand-ins were asked).
        /// </summary>
        private string Trace()
        {
            // Shared read, write and delete access lets the file be read while the service keeps
            // it open for logging.
            using (var stream = new FileStream(TraceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Skips everything written before this test began, so Contains and DoesNotContain
                // only see this test's calls.
                stream.Seek(_traceStart, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private string Console()
        {
            // Console text where event deliveries appear as "[events] … to user …" and
            // "[conference events] … to conference …" lines, which the event tests match.
            return _rooms.Console.ToString();
        }

        /// <summary>
        /// The application's session of a booked room, as the platform registers it.
        /// </summary>
        private string Session(CMediaRoom room, string app)
        {
            // Registers a session for the domain and application, bound to the room's current id
            // and device number, as the platform would after a booking.
            string key = Sessions.GetNewSessionId(Domain, app);
            Sessions.Add(key, room.GetId(), Domain, app, room._deviceNumber);
            _sessions.Add(key);
            return key;
        }

        private string NewConference(bool created)
        {
            // With created false the conference is only announced: a room's first join registers
            // it but sends no JoinConferenceCall to the media server until SetSIPConferenceCreated
            // is called.
            string conf = Conferences.GetNewConferenceId(Domain);
            _conferences.Add(conf);
            if (created)
            {
                Conferences.SetSIPConferenceCreated(conf);
            }
            return conf;
        }

        private CMediaRoom InCall(string device)
        {
            // Books the device and brings an answered call onto it, so the room has an active CCO
            // and connection.
            CMediaRoom room = _rooms.Booked(device);
            IncomingCallAnswered(room);
            return room;
        }

        /// <summary>
        /// A TWS-MAL room booked by the mail server: its session takes internal calls.
        /// </summary>
        private CMediaRoom MailRoom()
        {
            CMediaRoom room = _rooms.Booked("2101");
            // Empty filters and false are passed when accepting calls on the mail session.
            Sessions.AcceptCallFrom(Session(room, "TWS-MAL"), "", "", false);
            return room;
        }

        private void IncomingCallAnswered(CMediaRoom room)
        {
            // Places a call from 0612345678 to the room's device, waits for it to be delivering,
            // answers it through the queue and waits until the connection is established; each
            // wait allows 4 s.
            _rooms.Pbx.Command("call 0612345678 " + room._deviceNumber);
            Assert.True(WaitUntil(() => room.CCoState == ECCoState.Delivering, 4000));
            Assert.Equal(0, room.AnswerCallQueued());
            Assert.True(WaitUntil(() => room.ConnectionState == EConnectionState.Established, 4000));
        }

        private string JoinLine(string conf, CMediaRoom room)
        {
            // Trace text of a media join: the conference id as media control knows it and the
            // room's active connection id. Tests look for it to tell whether media were really
            // joined or the conference only announced.
            return "CMediaServer->JoinConferenceCall(" + Conferences.GetConferenceIdForMediaControl(conf) + ", " + room.GetCurrentCco().GetActiveConnectionId() + ")";
        }

        #endregion

        #region Conferences

        [Fact]
        public void ConferenceIsAnnouncedJoinedMutedAndLeft()
        {
            CMediaRoom room = InCall("2001");
            string conf = NewConference(false);
            Assert.Equal(0, room.SetConferenceId(conf));
            Assert.Equal(conf, room.GetConferenceId());

            // the first join announces the conference; the media are joined once it is created
            Assert.Equal(0, room.JoinConferenceMedia(conf));
            Assert.True(room.IsInConference);
            // The conference is not yet created, so no media join reached the media server.
            Assert.DoesNotContain(JoinLine(conf, room), Trace());
            Conferences.SetSIPConferenceCreated(conf);
            // Setting the event returns true and one wait consumes it; the second 100 ms wait
            // times out, which shows the event resets itself after releasing one waiter.
            Assert.True(CMediaRoom.SetAutoResetEvtWaitForConferenceCreated(conf));
            Assert.True(CMediaRoom.WaitOneForConferenceCreated(conf, 100, false));
            Assert.False(CMediaRoom.WaitOneForConferenceCreated(conf, 100, false));
            bool released = false;
            // A waiter blocks for up to 3 s; setting the event after 100 ms releases it, and Join
            // makes its result visible before the assert.
            Thread waiter = new Thread(() => released = CMediaRoom.WaitOneForConferenceCreated(conf, 3000, false));
            waiter.Start();
            Thread.Sleep(100);
            CMediaRoom.SetAutoResetEvtWaitForConferenceCreated(conf);
            waiter.Join();
            Assert.True(released);

            // Now that the conference is created, the same join reaches the media server.
            Assert.Equal(0, room.JoinConferenceMedia(conf));
            Assert.Contains(JoinLine(conf, room), Trace());
            CGenericMediaConferenceEvent[] evts = room.WaitForConferenceEvent(1, EGenericConferenceEvent.CONFEREE_CREATED, 1000);
            Assert.Equal(conf, evts[0]._mediaDeviceEvent._conferenceId);
            // The conference keeps a code for each room id; GetConferenceId with that code maps
            // back to this conference.
            Assert.Equal(conf, room.GetConferenceId(Conferences[conf].SessionRoomIDsAndCodes[room.GetId()]));

            Assert.Equal(0, room.MuteMicrophone(true));
            Assert.Equal(0, room.MuteSpeaker(true));
            Assert.Equal(0, room.MuteChannel(true));
            // Microphone and speaker mutes are traced by conference id, the channel mute by the
            // active connection id.
            string trace = Trace();
            Assert.Contains("CMediaServer->MuteMicrophone(" + conf + ", True)", trace);
            Assert.Contains("CMediaServer->MuteSpeaker(" + conf + ", True)", trace);
            Assert.Contains("CMediaServer->MuteChannelReceiver(" + room.GetCurrentCco().GetActiveConnectionId() + ", True)", trace);

            // the last device leaves a created conference: it is gone
            Assert.Equal(0, room.LeaveConference(conf));
            Assert.False(room.IsInConference);
            // With a created conference and no device left, LeaveConference removes it from the
            // cache.
            Assert.False(Conferences.ContainsKey(conf));
        }

        [Fact]
        public void JoinConferenceMediaAnnouncesAndJoinsTheConferenceItIsGiven()
        {
            // a room with no conference of its own announces the one it joins
            CMediaRoom room = InCall("2001");
            string conf = NewConference(false);
            // The conference is not created, so joining raises CONFERENCE_CREATED for it and
            // registers the room as a conferee.
            Assert.Equal(0, room.JoinConferenceMedia(conf));
            Assert.Equal(conf, room.WaitForConferenceEvent(1, EGenericConferenceEvent.CONFERENCE_CREATED, 1000)[0]._mediaDeviceEvent._conferenceId);
            Assert.True(Conferences.IsConfereeRoomIdIn(conf, room.GetId()));

            // a room of one conference joins the media of the other it is given
            CMediaRoom other = InCall("2002");
            string first = NewConference(true), second = NewConference(true);
            // The room's own conference is first, yet only the conference passed to
            // JoinConferenceMedia is joined.
            other.SetConferenceId(first);
            Assert.Equal(0, other.JoinConferenceMedia(second));
            Assert.Contains(JoinLine(second, other), Trace());
            Assert.DoesNotContain(JoinLine(first, other), Trace());
        }

        [Fact]
        public void PrivateConferenceIsAnnouncedUntilCreatedThenJoinedBesideThePublicOne()
        {
            CMediaRoom room = InCall("2002");
            string conf = NewConference(true);
            Assert.Equal((int)EError.NO_ERROR, room.JoinConference(conf));
            // An empty conference id is refused with CONF_ID_IS_NULL.
            Assert.Equal((int)EError.CONF_ID_IS_NULL, room.JoinConference(""));

            // The private conference is created on the first call and its id is stored on the
            // public conference, so it is read from there and queued for cleanup.
            Assert.Equal(0, room.JoinPrivateConferenceMedia());
            string priv = Conferences[conf].ConferenceIDPrivate;
            _conferences.Add(priv);
            Assert.False(string.IsNullOrEmpty(priv));
            Assert.True(room._confereeInPrivateConference);
            Assert.True(Conferences.IsConfereeRoomIdIn(priv, room.GetId()));
            // Like a public one, the private conference is only announced until it is created.
            Assert.DoesNotContain(JoinLine(priv, room), Trace());

            Conferences.SetSIPConferenceCreated(priv);
            // A second call after creation joins the private media and raises CONFEREE_CREATED
            // flagged as private.
            Assert.Equal(0, room.JoinPrivateConferenceMedia());
            Assert.Contains(JoinLine(priv, room), Trace());
            Assert.True(room.WaitForConferenceEvent(1, EGenericConferenceEvent.CONFEREE_CREATED, 1000)[0]._mediaDeviceEvent._isConferencePrivate);

            // The public conference is then joined beside the private one; the party-adding event
            // carries the private conference's id.
            Assert.Equal(0, room.JoinPublicConferenceMedia());
            Assert.Contains(JoinLine(conf, room), Trace());
            Assert.Equal(priv, room.WaitForConferenceEvent(1, EGenericConferenceEvent.CONFERENCE_PARTY_ADDING, 1000)[0]._mediaDeviceEvent._conferenceId);
        }

        [Fact]
        public void ConfereeJoinedBeforeItsCallIsAddedOnceEstablishedAndLeavesWhenTheCallEnds()
        {
            CMediaRoom room = _rooms.Booked("2002");
            string conf = NewConference(true);
            room.SetConferenceId(conf);
            // A booked room with no call is refused with NO_EXISTS_CALL and is not registered in
            // the conference.
            Assert.Equal((int)EConferenceRegistrationError.NO_EXISTS_CALL, room.JoinConferenceMedia(conf));
            Assert.False(Conferences.IsConfereeRoomIdIn(conf, room.GetId()));

            // Once the call is established, registration and the media join follow on their own
            // within 2 s, without another join call.
            IncomingCallAnswered(room);
            Assert.True(WaitUntil(() => Conferences.IsConfereeRoomIdIn(conf, room.GetId()), 2000));
            Assert.True(WaitUntil(() => Trace().Contains(JoinLine(conf, room)), 2000));

            // Ending the call makes the room leave, and as the last conferee of a created
            // conference it removes the conference within 5 s.
            _rooms.Pbx.Command("hangup 2002");
            Assert.True(WaitUntil(() => !Conferences.ContainsKey(conf), 5000));
        }

        [Fact]
        public void WithoutMediaControlOrMonitorTheRoomAnswersItsErrorCodes()
        {
            CMediaRoom room = _rooms.Booked("2301");
            string conf = NewConference(true);
            room.JoinConference(conf);
            // Without media control both joins return -4 and the mutes return E_DEVICENOTCONNECT.
            room._mediaControl = null;
            Assert.Equal(-4, room.JoinConferenceMedia(conf));
            Assert.Equal(-4, room.JoinPrivateConferenceMedia());
            // The private id stored on the conference after the private join is queued for
            // cleanup.
            _conferences.Add(Conferences[conf].ConferenceIDPrivate);
            Assert.Equal((int)TWSErrorCode.E_DEVICENOTCONNECT, room.MuteMicrophone(true));
            Assert.Equal((int)TWSErrorCode.E_DEVICENOTCONNECT, room.MuteSpeaker(true));
            Assert.Equal((int)TWSErrorCode.E_DEVICENOTCONNECT, room.MuteChannel(true));

            // Without a generic monitor, ResetDevice returns E_NOTVALIDTYPE and AcceptCallFrom
            // returns RET_CODE_GENERIC_MONITOR_IS_NULL.
            room._genericMonitor = null;
            Assert.Equal((int)TWSErrorCode.E_NOTVALIDTYPE, room.ResetDevice());
            Assert.Equal((int)EError.RET_CODE_GENERIC_MONITOR_IS_NULL, room.AcceptCallFrom("0612345678", ""));
        }

        #endregion

        #region Booking and session

        [Fact]
        public void SessionIdBookingAcceptFiltersAndMonitorUserGoThroughTheSession()
        {
            // An unbooked room: the id is "4-2002-", 36 characters of hex digits and dashes, then
            // ":" + DeviceGuid + ":2". A repeated GetNewId returns the same id, and GetId returns
            // it too.
            CMediaRoom room = _rooms.Room("2002");
            string id = room.GetNewId();
            Assert.Matches("^4-2002-[0-9a-f-]{36}:" + room.DeviceGuid + ":2$", id);
            Assert.Equal(id, room.GetNewId());
            Assert.Equal(id, room.GetId());

            // without a session the filters are not kept
            room.AcceptFrom = "0612345678";
            Assert.Equal("", room.AcceptFrom);

            // Once the room has a session and is booked, each filter is written to the session
            // entry and read back through it.
            string key = Session(room, "TWS-MSR");
            room.IsDeviceBooked = true;
            room.AcceptFrom = "0612345678";
            room.AcceptFrom2 = "2002";
            room.AcceptVideoFrom = "1001";
            Assert.Equal("0612345678", Sessions[key].AcceptFrom);
            Assert.Equal("2002", Sessions[key].AcceptFrom2);
            Assert.Equal("1001", Sessions[key].AcceptVideoFrom);
            Assert.Equal("0612345678", room.AcceptFrom);

            // StartDeviceMonitorEvent sets the monitoring user; after StopDeviceMonitorEvent the
            // value falls back to the session's UserGuid.
            room.StartDeviceMonitorEvent("user-14");
            Assert.Equal("user-14", room.MonitorEventUserGuid);
            Sessions[key].UserGuid = "session-user";
            room.StopDeviceMonitorEvent();
            Assert.Equal("session-user", room.MonitorEventUserGuid);

            // Cancelling the booking clears IsDeviceBooked but keeps the room's id.
            room.CancelBookingDevice();
            Assert.False(room.IsDeviceBooked);
            Assert.Equal(id, room.GetId());
        }

        [Fact]
        public void InactiveFreeBookingExpiresAndItsLastDeviceDropsTheConference()
        {
            // Four rooms: first and last share a conference with timeouts of 200 and 1200 ms,
            // cancelled has its timer cancelled, and busy is in a call.
            CMediaRoom first = _rooms.Booked("2001");
            CMediaRoom last = _rooms.Booked("2002");
            CMediaRoom cancelled = _rooms.Booked("2101");
            CMediaRoom busy = InCall("2401");
            string firstKey = Session(first, "TWS-MSR");
            Session(last, "TWS-MSR");
            string cancelledKey = Session(cancelled, "TWS-MSR");
            string conf = NewConference(true);
            // Setting the conference id on these booked rooms registers them as conferees, as
            // checked for last right after the timers start.
            first.SetConferenceId(conf);
            last.SetConferenceId(conf);
            string firstId = first.GetId();
            string lastId = last.GetId();

            first.BookingDeviceTimeoutStart(200);
            last.BookingDeviceTimeoutStart(1200);
            cancelled.BookingDeviceTimeoutStart(200);
            cancelled.CancelBookingDevice();
            busy.BookingDeviceTimeoutStart(200);
            Assert.True(Conferences.IsConfereeRoomIdIn(conf, lastId));

            // After 200 ms first is released: it leaves the conference, loses its booking, id,
            // conference id and session. The conference stays because last is still in it, so
            // nothing is dropped.
            Assert.True(WaitUntil(() => !Conferences.IsConfereeRoomIdIn(conf, firstId), 2000));
            Assert.False(first.IsDeviceBooked);
            Assert.Equal("", first.GetId());
            Assert.Equal("", first.GetConferenceId());
            Assert.False(Sessions.ContainsKey(firstKey));
            Assert.True(Conferences.IsConfereeRoomIdIn(conf, lastId));
            Assert.DoesNotContain("DropConference(" + conf + ")", Trace());

            // At about 1200 ms last expires; as the last device it drops the conference on the
            // media server and the conference leaves the cache.
            Assert.True(WaitUntil(() => Trace().Contains("CMediaServer->DropConference(" + conf + ")"), 4000));
            Assert.False(last.IsDeviceBooked);
            Assert.False(Conferences.ContainsKey(conf));

            // a cancelled booking has no timer left, a busy room is not released
            Assert.True(Sessions.ContainsKey(cancelledKey));
            Assert.False(string.IsNullOrEmpty(cancelled.GetId()));
            Assert.True(busy.IsDeviceBooked);
            Assert.False(string.IsNullOrEmpty(busy.GetId()));
        }

        #endregion

        #region Scripts

        [Fact]
        public void MailScriptRecordsTheCallerAfterTheBipUntilHashThenHangsUp()
        {
            CMediaRoom room = MailRoom();
            // With an empty script name, this mail-booked room's script records the caller after a
            // bip until # is pressed.
            room.SetDeviceScript(EScriptStartEvent.OnCIN, EScriptType.TWS_Script, "");
            // The recording directory for device 2101 is emptied first so that exactly one
            // recording is counted afterwards.
            string dir = Path.Combine(CContext.Controllers.Parameters.GetSettingValue<string>("TWS_GLOBAL", "TwsDataDirectory", ""), "TWS_MailServer", "2101");
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }

            IncomingCallAnswered(room);
            // CanStartScript turns false while the script runs; the test then waits for the
            // recording before sending # as DTMF.
            Assert.True(WaitUntil(() => !room.CanStartScript, 3000));
            Assert.True(WaitUntil(() => room.CurrentWork == EDeviceWorkType.RECORD, 5000));
            _rooms.Pbx.Command("dtmf 2101 #");
            // After # the script finishes and the call is freed; the single file is named after
            // the calling number.
            Assert.True(WaitUntil(() => room.CanStartScript && room.IsCurrentCCOFree, 8000));

            Assert.Single(Directory.GetFiles(dir, "0612345678_*.wav"));
            // the caller, Bob, is found in the contacts by the room and by the PBX
            Assert.Contains(";User1Guid=c0e1a2b3-0000-4000-8000-000000000002;User2Guid=;UserGuid=c0e1a2b3-0000-4000-8000-000000000002;", Trace());
            Assert.Matches("PlayMedia\\([^,]+, [^)]*TWS_MailServer_Bip\\.wav", Trace());
            // The PBX has no call left on 2101, so the script hung up.
            Assert.Equal("no call on 2101", _rooms.Pbx.Command("hangup 2101"));
        }

        [Fact]
        public void ConferenceScriptPutsTheVisCallerInAConferenceAndLeavesItAtHangUp()
        {
            // booked by its own script: no session
            CMediaRoom room = _rooms.Booked("2201");
            // The room is booked without a session; the TWS_ScriptCNF script starts on the
            // incoming call.
            room.SetDeviceScript(EScriptStartEvent.OnCIN, EScriptType.TWS_Script, "TWS_ScriptCNF");

            IncomingCallAnswered(room);
            string conf = null;
            // The script creates the conference, so its id is read inside the wait and added to
            // cleanup only afterwards; the wait also requires the media join in the trace.
            Assert.True(WaitUntil(() => !string.IsNullOrEmpty(conf = room.GetConferenceId()) && Trace().Contains(JoinLine(conf, room)), 4000));
            _conferences.Add(conf);
            Assert.Equal(Domain, Conferences[conf].DomainGuid);
            Assert.True(Conferences.IsConfereeRoomIdIn(conf, room.GetId()));
            // The script stays running while the caller is in the conference.
            Assert.False(room.CanStartScript);

            _rooms.Pbx.Command("hangup 2201");
            // After hang-up the script ends and the conference is removed.
            Assert.True(WaitUntil(() => room.CanStartScript && !Conferences.ContainsKey(conf), 6000));
            // the VIS application hears of the call's end through its conference
            Assert.Contains("[conference events] " + EEventType.MEDIADEVICE + " to conference " + conf, Console());
        }

        [Fact]
        public void ScriptAssemblyIsLoadedThroughTheScriptFactory()
        {
            // A small ICScript is compiled at run time into a temporary directory, referencing
            // System.dll and the assembly that holds CMediaRoom.
            string dir = Path.Combine(Path.GetTempPath(), "room-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string source = "using Telvirex.TWS.GenericClass; using Telvirex.TWS.MediaService; using TWS_Interfaces;\n"
                + "namespace TinyScripts { public class CTinyScript : ICScript {\n"
                + "  public string getVersion() { return \"tiny\"; }\n"
                + "  public void onMediaDeviceEvent(CGenericCCo cco) { }\n"
                + "  public void StartScript(string parameters, CMediaRoom room) { room.StartDeviceMonitorEvent(\"tiny \" + parameters.Split(';')[1]); }\n"
                + "} }";
            var options = new CompilerParameters(new[] { "System.dll", typeof(CMediaRoom).Assembly.Location }, Path.Combine(dir, "TinyScript.dll"));
            CompilerResults compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            Assert.False(compiled.Errors.HasErrors, string.Join("\n", compiled.Errors.Cast<CompilerError>()));

            // the script set for the room, not the mail application's own
            CMediaRoom room = MailRoom();
            // The script is named as "assembly path;type name". The expected "tiny Device=2101"
            // shows that the second ';'-separated field of the parameters passed to StartScript is
            // "Device=2101".
            room.SetDeviceScript(EScriptStartEvent.OnCIN, EScriptType.TWS_Script, compiled.PathToAssembly + ";TinyScripts.CTinyScript");
            IncomingCallAnswered(room);

            Assert.True(WaitUntil(() => room.MonitorEventUserGuid == "tiny Device=2101", 3000));
            // Once StartScript returns, the room can start a script again.
            Assert.True(WaitUntil(() => room.CanStartScript, 1000));
        }

        #endregion

        #region Events to applications

        [Fact]
        public void CallEventsGoToTheMonitoringUserAndToTheVisConference()
        {
            CMediaRoom room = _rooms.Booked("2401");
            room.StartDeviceMonitorEvent("user-16");
            IncomingCallAnswered(room);
            // The pattern expects a delivery to user-16 with a session, a CCO number, a connection
            // number and the caller's number.
            Assert.True(WaitUntil(() => Regex.IsMatch(Console(), @"\[events\] \w+ to user user-16 \(session [^)]*\): \w+ call CCO\d+ \w+ \[C\d+ \w+ \w+ 0612345678\]"), 2000));

            room.StopDeviceMonitorEvent();
            // After monitoring stops, clearing the call must add no line naming user-16.
            int before = Regex.Matches(Console(), "user-16").Count;
            room.ClearConnectionActive();
            Assert.True(WaitUntil(() => room.IsCurrentCCOFree, 5000));
            Assert.Equal(before, Regex.Matches(Console(), "user-16").Count);

            // a VIS room's events go to its conference, a monitoring user or not
            CMediaRoom vis = _rooms.Booked("2201");
            string conf = NewConference(false);
            vis.SetConferenceId(conf);
            vis.StartDeviceMonitorEvent("user-vis");
            // The call is placed but not answered; its delivery alone produces MEDIADEVICE events
            // to the VIS room's conference.
            _rooms.Pbx.Command("call 0612345678 2201");
            Assert.True(WaitUntil(() => Console().Contains("[conference events] " + EEventType.MEDIADEVICE + " to conference " + conf), 2000));
            // A voice event the room receives directly goes to its conference as well, and none of
            // its MEDIADEVICE events is sent as a user event to a conference.
            vis.OnMediaDeviceEvent(new CGenericMediaDeviceEvent(EGenericVoiceEvent.PlaybackStarted, ""));
            Assert.Matches(@"\[conference events\] \w+ to conference " + conf + @" \(session [^)]*\): " + EGenericMediaDeviceEventType.VOICE + " " + EGenericVoiceEvent.PlaybackStarted, Console());
            Assert.DoesNotContain("[events] " + EEventType.MEDIADEVICE + " to conference", Console());
        }

        [Fact]
        public void ConferenceServicesCrashGoesToTheMonitoringUserOrTheVisConferenceOnly()
        {
            CMediaRoom room = _rooms.Booked("2001");
            // With no monitoring user the crash event is not sent and the method returns false.
            Assert.False(room.SendConferenceServicesCrashEvent());
            Assert.DoesNotContain("CONFERENCESERVICESRESET", Console());

            room.StartDeviceMonitorEvent("user-crash");
            Assert.True(room.SendConferenceServicesCrashEvent());
            // The session part is empty: this room has no session.
            Assert.Contains("[events] " + EEventType.MEDIADEVICE + " to user user-crash (session ): server CONFERENCESERVICESRESET CRASH", Console());

            // An unbooked VIS room still sends it, to an empty conference id, shown by the two
            // spaces before "(session".
            Assert.True(_rooms.Room("2201").SendConferenceServicesCrashEvent());
            Assert.Contains("[conference events] " + EEventType.MEDIADEVICE + " to conference  (session ): server CONFERENCESERVICESRESET CRASH", Console());
        }

        [Fact]
        public void FakeFreeEndsTheRoomsCallOnlyWhenItHasOne()
        {
            CMediaRoom idle = _rooms.Booked("2001");
            idle.StartDeviceMonitorEvent("user-idle");
            // With no call, SendFakeCCoFree produces no event for the monitoring user, which the
            // last assert checks.
            idle.SendFakeCCoFree();

            CMediaRoom room = InCall("2401");
            room.StartDeviceMonitorEvent("user-fake");
            // With a call, the current CCO is freed and the user hears of it.
            room.SendFakeCCoFree();
            Assert.True(WaitUntil(() => room.IsCurrentCCOFree, 5000));
            Assert.True(WaitUntil(() => Console().Contains("to user user-fake"), 1000));
            Assert.DoesNotContain("user-idle", Console());
        }

        [Fact]
        public void AnEmptyCallEventFreesTheRoomsCall()
        {
            CMediaRoom room = InCall("2002");
            // An event with an empty CCO array frees the current call.
            room.OnDeviceEvent(new CGenericEvent("", "", "", new CGenericCCo[0]));
            Assert.True(WaitUntil(() => room.IsCurrentCCOFree, 5000));
        }

        [Fact]
        public void ServerDisconnectedClearsTheCallAndFreesTheRoom()
        {
            CMediaRoom idle = _rooms.Room("2001");
            // A Disconnected server event sets _isServerDisconnected and a Connected one clears
            // it.
            idle.OnDeviceEvent(new CGenericEvent("", "", "", new CGenericServerEvent("Disconnected", "link lost")));
            Assert.True(idle._isServerDisconnected);
            idle.OnDeviceEvent(new CGenericEvent("", "", "", new CGenericServerEvent("Connected", "")));
            Assert.False(idle._isServerDisconnected);

            CMediaRoom room = InCall("2002");
            // With a call, Disconnected also clears it, and the PBX no longer has a call on the
            // device.
            room.OnDeviceEvent(new CGenericEvent("", "", "", new CGenericServerEvent("Disconnected", "link lost")));
            Assert.True(WaitUntil(() => room.IsCurrentCCOFree, 5000));
            Assert.Equal("no call on 2002", _rooms.Pbx.Command("hangup 2002"));
        }

        #endregion

        #region Device

        [Fact]
        public void DeviceStateFollowsTheCallResetDropsItAndShutDownLeavesThePbx()
        {
            CMediaRoom room = _rooms.Booked("2002");
            // Before any call the room has no current CCO and both states report unused and idle.
            Assert.True(room.IsCurrentCCOFree);
            Assert.Null(room.GetCurrentCco());
            Assert.Equal(ECCoState.CCO_STATE_NOT_USED, room.MediaRoomState);
            Assert.Equal(EConnectionState.Idle, room.ConnectionState);

            IncomingCallAnswered(room);
            Assert.False(room.IsCurrentCCOFree);
            Assert.Equal(ECCoState.Active, room.CCoState);
            Assert.Equal(ECCoState.CCO_STATE_USED, room.MediaRoomState);
            Assert.Equal(EConnectionState.Established, room.ConnectionState);
            Assert.StartsWith("CCO", room.GetCurrentCco().m_ccoId);
            Assert.Equal(EDeviceWorkType.EDEVICEWORK_IDLE, room.CurrentWork);
            // Play needs an active call and returns 0; CurrentWork becomes PLAY.
            Assert.Equal(0, room.StartPlay(Path.Combine(CContext.Controllers.Parameters.GetSettingValue<string>("TWS_GLOBAL", "TwsDataDirectory", ""), "TWS_MediaServer", "welcome.wav"), false));
            Assert.Equal(EDeviceWorkType.PLAY, room.CurrentWork);
            room.StopPlay();

            // StartRecordForRec returns the room's id; SetVoiceDeviceFree then returns -100.
            Assert.Equal(room.GetId(), room.StartRecordForRec("2001", ERecordingMode.enRMDat, "rec.wav"));
            Assert.Equal(-100, room.SetVoiceDeviceFree());
            room.StartMediaDevice();

            // A reset returns 0, ends the call and sets the CCO state back to unused.
            Assert.Equal(0, room.ResetDevice());
            Assert.True(WaitUntil(() => room.IsCurrentCCOFree, 5000));
            Assert.Equal(ECCoState.CCO_STATE_NOT_USED, room.CCoState);
            Assert.Equal("no call on 2002", _rooms.Pbx.Command("hangup 2002"));

            // After ShutDown the PBX no longer knows the device.
            room.ShutDown();
            Assert.Equal("unknown device 2002", _rooms.Pbx.Command("call 0612345678 2002"));
        }

        [Theory]
        [InlineData(ERecordingMode.enRMIntrusion, 2)]
        [InlineData(ERecordingMode.enRMDat, 1)]
        public void StartRecordForRecCallsTheDeviceAndRecordsItsCallUntilStopRecord(ERecordingMode mode, int established)
        {
            CMediaRoom room = _rooms.Booked("2301");
            string file = Path.Combine(Path.GetTempPath(), "rec-" + Guid.NewGuid().ToString("N") + ".wav");

            // The room calls device 1001 and records that call; the CCO's single connection has
            // 1001 as its first user's number.
            Assert.Equal(room.GetId(), room.StartRecordForRec("1001", mode, file));

            Assert.Equal(EDeviceWorkType.RECORD, room.CurrentWork);
            Assert.Equal("1001", room.GetCurrentCco().m_Connections.Single().m_Users[0].m_publicUserNumber);
            // the far end's answer, and for an intrusion the room's entry into that call
            Assert.Equal(established, Regex.Matches(Trace(), "PBX 2301: " + EConnectionState.Established + " ").Count);
            // StopRecord's result after a 300 ms pause must lie between 300 and 3000.
            Thread.Sleep(300);
            Assert.InRange(room.StopRecord(), 300, 3000);
            Assert.True(File.Exists(file));
            File.Delete(file);
        }

        [Fact]
        public void SettingsReadersTakeTheDomainsParametersOrTheirDefaults()
        {
            // Values configured for the domain: head channels, audio channel flags and
            // directories; the two play-error waits are fixed at 500 and 2000.
            Assert.Equal("2001", CMediaRoom.GetSettingsValueMSRHEADCHANNEL(Domain));
            Assert.Equal("2101", CMediaRoom.GetSettingsValueMALHEADCHANNEL(Domain));
            Assert.Equal("2002", CMediaRoom.GetSettingsValueRULHEADCHANNEL(Domain));
            Assert.False(CMediaRoom.GetSettingsValueUSESTDAUDIOCHANNEL(Domain));
            Assert.True(CMediaRoom.GetSettingsValueUSE1AUDIOCHANNELPOOL(Domain));
            Assert.Equal(@"TWS_Data\Shared", CMediaRoom.GetSettingsValueSHAREDDIRECTORY(Domain));
            Assert.Equal(@"TWS_Data\Conference", CMediaRoom.GetSettingsValueCONFERENCESERVERDIRECTORY(Domain));
            Assert.Equal(500, CMediaRoom.WaitOnStartPlayErr);
            Assert.Equal(2000, CMediaRoom.WaitAfterStartPlayErr);

            const string other = "00000000-0000-4000-8000-0000000000ff";
            // An unknown domain gives empty strings for text settings and true for
            // USE1AUDIOCHANNELPOOL.
            Assert.Equal("", CMediaRoom.GetSettingsValueMSRHEADCHANNEL(other));
            Assert.Equal("", CMediaRoom.GetSettingsValueSHAREDDIRECTORY(other));
            Assert.True(CMediaRoom.GetSettingsValueUSE1AUDIOCHANNELPOOL(other));
        }

        #endregion
    }
}
