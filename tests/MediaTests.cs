/*
 * Drives a media room through play, record, digit collection, the event waits and video, checking
 * each command's return code, the calls its media control receives and the text the room writes to
 * the Console. Each test gets its own temporary folder and, through CallUp, a booked room with an
 * answered call whose media control is wrapped by Spy, which forwards each call and logs most of
 * them with their arguments. Pbx console commands and OnDeviceEvent or OnMediaDeviceEvent calls
 * made from Later threads feed the room events while the test thread is blocked in a wait. Until
 * and SentWithin poll for results that arrive on other threads instead of sleeping a fixed time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.MediaService;
using TWS_Constants;
using Xunit;

namespace MediaService.Tests
{
    /// <summary>
    /// Play, record, digits, the waits and video of a room with a call up.
    /// </summary>
    public class MediaTests : IDisposable
    {
        /// <summary>
        /// The room's commands return int codes, so the error codes are cast once here and compared
        /// directly with those returns.
        /// </summary>
        private const int NoCall = (int)TWSErrorCode.E_NOCALLPENDING, NotConnected = (int)TWSErrorCode.E_DEVICENOTCONNECT,
            NoCommand = (int)TWSErrorCode.E_NOCURRENTCOMMAND, NotFound = (int)TWSErrorCode.E_FILENOTFOUND, InProgress = (int)TWSErrorCode.E_COMMANDINPROGRESS;
        private readonly CTestRooms _t = new CTestRooms();
        /// <summary>
        /// A fresh name per test class instance keeps the recordings and generated WAVs of one test
        /// away from those of another.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "MediaTests-" + Guid.NewGuid().ToString("N"));

        public MediaTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Deletes recursively; an IOException, for example from a file still open, leaves the
            // folder behind rather than failing the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        #region The media commands on a call

        [Fact]
        public void StartPlaySyncPlaysThePromptOfTheDataDirectoryToItsEnd()
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            Stopwatch sw = Stopwatch.StartNew();

            // The sync play returns only when the prompt has ended, so a 0 here together with the
            // elapsed time shows it blocked for the prompt's length but not up to the 4000 ms
            // limit.
            Assert.Equal(0, room.StartPlaySync("welcome.wav", 4000, false));

            Assert.InRange(sw.ElapsedMilliseconds, 950, 3900);
            // Each logged call is the command name followed by its arguments as text, so index 2
            // is the file handed to PlayMedia; the bare name welcome.wav arrives as a full path
            // into the media server's data folder.
            string played = spy.Args("PlayMedia").Single()[2];
            Assert.EndsWith("welcome.wav", played);
            Assert.True(File.Exists(played));
            // Backslashes are turned into the platform separator so the path check holds on any
            // OS.
            Assert.Contains(Path.Combine("TWS_Data", "TWS_MediaServer"), played.Replace('\\', Path.DirectorySeparatorChar));
            Assert.Equal(EDeviceWorkType.NoWork, room.CurrentWork);
            Assert.True(SentWithin(Voice(EGenericVoiceEvent.PlaybackCompleted), 1000));
        }

        [Fact]
        public void StartRecordWithBeepRecordsIntoANewFolderAndStopRecordGivesTheMp3AndItsDuration()
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            string target = Path.Combine(_dir, "box", "msg.mp3");
            string wav = Path.ChangeExtension(target, ".wav");

            // With the beep flag the beep prompt is played before recording starts, and the
            // recorder is given a WAV beside the target whatever type was asked.
            Assert.Equal(0, room.StartRecord(target, EMediaFileType.MP3, true));
            Assert.EndsWith("TWS_MailServer_Bip.wav", spy.Args("PlayMedia").Single()[2]);
            Assert.Equal(wav, spy.Args("Record").Single()[2].Replace('\\', Path.DirectorySeparatorChar));
            Assert.Equal(EDeviceWorkType.RECORD, room.CurrentWork);
            // Recording for 800 ms sets the lower bound of the duration StopRecord must report.
            Thread.Sleep(800);
            int duration = room.StopRecord();

            Assert.InRange(duration, 800, 4000);
            Assert.Equal(duration, room.LastRecordDuration);
            Assert.True(File.Exists(target));
            // The MP3 is produced on StopRecord and the intermediate WAV disappears shortly after,
            // so its removal is polled.
            Assert.True(Until(() => !File.Exists(wav), 1000));
            Assert.Equal(EDeviceWorkType.NoWork, room.CurrentWork);
            // The duration in the logged line follows two spaces and is followed by " ms", e.g.
            // "VOICE RecordCompleted  812 ms".
            Assert.True(SentWithin(Voice(EGenericVoiceEvent.RecordCompleted) + "  " + duration + " ms", 1000));
        }

        [Fact]
        public void WaitForDTMFEventReturnsTheDigitsCollectedInBandForWaitForDTMFAsync()
        {
            CMediaRoom room = CallUp("2001", out Spy spy);

            Assert.Equal(0, room.WaitForDTMFAsync(3));
            // The digits are sent in band 300 ms after the collection starts, so WaitForDTMFEvent
            // is already blocked when they arrive.
            Later(300, () => _t.Pbx.Command("inband 2001 123"));
            CGenericMediaDeviceEvent[] evts = room.WaitForDTMFEvent(3, 3000);

            Assert.Equal("123", evts.Single()._dtmfEvent);
            Assert.True(evts[0]._success);
            Assert.Equal("3", spy.Args("WaitForDTMFAsync").Single()[1]);
            // Reaching the third digit stops collection once by itself; StopDTMFAsync then calls
            // StopGetDigits a second time even though collection already ended, which the count of
            // 2 pins down.
            Assert.Single(spy.Args("StopGetDigits"));
            Assert.Equal(0, room.StopDTMFAsync());
            Assert.Equal(2, spy.Args("StopGetDigits").Count);
        }

        [Fact]
        public void TheCallAndVoiceWaitsReturnTheEventTheyWaitFor()
        {
            // This room has no call yet: the test places an incoming call to it and answers it
            // itself instead of using CallUp.
            CMediaRoom room = _t.Booked("2401");
            room.StartDeviceMonitorEvent("user-2401");

            Later(300, () => _t.Pbx.Command("call 0612345678 2401"));
            // The wait returns the events it gathered; the last is the Ringing event, whose call
            // carries the caller's number.
            CGenericMediaDeviceEvent ringing = room.waitForCallEvent(1, EConnectionState.Ringing, 3000).Last();
            Assert.True(ringing._success);
            Assert.Equal("0612345678", CGenericCCo.GetActiveConnection(ringing._cco).m_Users[0].m_publicUserNumber);

            Later(300, () => room.AnswerCallQueued());
            CGenericMediaDeviceEvent established = room.waitForCallEventInternal(1, EConnectionState.Established, 3000, "internal").Last();
            Assert.True(established._success);
            Assert.Equal(EConnectionState.Established, CGenericCCo.GetActiveConnectionState(established._cco));
            // The call is already Established, so the wait without a timeout runs on a task and
            // must return within 2 s instead of blocking.
            Task<CGenericMediaDeviceEvent> now = Task.Run(() => room.waitForCallEvent(1, EConnectionState.Established));
            Assert.True(now.Wait(2000));
            Assert.True(now.Result._success);

            // StartPlay does not block here: the end of the 800 ms prompt is caught by
            // WaitForVoiceEvent, whose event names the file played.
            Assert.Equal(0, room.StartPlay(SilenceWav("short.wav", 800), false));
            CGenericMediaDeviceEvent end = room.WaitForVoiceEvent(1, EGenericVoiceEvent.PlaybackCompleted, 3000).Single();
            Assert.True(end._success);
            Assert.EndsWith("short.wav", end._fileName);
            Assert.True(SentWithin(Voice(EGenericVoiceEvent.PlaybackStarted), 1000));
        }

        [Fact]
        public void AddVideoOnCallAndStopVideoOnCallTurnTheVideoOfTheCallOnAndOff()
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            // Taken before the video commands so both can be checked to target the active
            // connection of the audio call.
            string connection = room.GetCurrentCco().GetActiveConnectionId();

            Assert.Equal(0, room.AddVideoOnCall());
            Assert.Equal(connection, spy.Args("AddVideoOnCall").Single()[1]);
            Assert.Equal(ECCoState.CCO_STATE_USED, room.VideoCCoState);

            Assert.Equal(0, room.StopVideoOnCall());
            Assert.Equal(connection, spy.Args("StopVideoOnCall").Single()[1]);
            Assert.Equal(ECCoState.CCO_STATE_NOT_USED, room.VideoCCoState);
            // Stopping the video leaves the audio call in place, so the room's current call is
            // still taken.
            Assert.False(room.IsCurrentCCOFree);
        }

        #endregion

        #region Play

        [Theory]
        [InlineData(".mp3")]
        [InlineData(".spx")]
        public void StartPlayConvertsMp3AndSpxToAWavBesideThemOnce(string extension)
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            string source = Path.Combine(_dir, "prompt" + extension);
            // The source is made from a 3 s silence WAV by the file converter, so StartPlay has a
            // real MP3 or SPX to convert back.
            Assert.Equal(0, new Telvirex.TWS.Tools.CFileConverter().convertFile(SilenceWav("src.wav", 3000), source));

            Assert.Equal(0, room.StartPlay(source, false));
            string wav = Path.Combine(_dir, "prompt.wav");
            Assert.True(File.Exists(wav));
            string[] play = spy.Args("PlayMedia").Single();
            Assert.Equal(wav, play[2].Replace('\\', Path.DirectorySeparatorChar));
            // Index 3 is the file type passed to PlayMedia, logged as its int value; a converted
            // prompt is played as the default type.
            Assert.Equal(((int)EMediaFileType.EMediaFileType_Default).ToString(), play[3]);

            DateTime written = File.GetLastWriteTimeUtc(wav);
            // The pause makes any rewrite of the WAV show a later write time, so an unchanged time
            // proves the second StartPlay reused the existing conversion.
            Thread.Sleep(300);
            Assert.Equal(0, room.StartPlay(source, false));
            Assert.Equal(written, File.GetLastWriteTimeUtc(wav));
        }

        [Fact]
        public void StartPlayOfAMissingFileIsNotFoundAndDuringAPlayStopsItAndPlaysAgainUntilStopPlay()
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            string file = SilenceWav("long.wav", 10000);
            Assert.Equal(NoCommand, room.StopPlay());
            // A bare name is looked up in the data folder and a full path is taken as given; both
            // missing files are rejected before the media control is called, so Calls stays empty.
            Assert.Equal(NotFound, room.StartPlay("missing.wav", false));
            Assert.Equal(NotFound, room.StartPlay(Path.Combine(_dir, "missing.mp3"), false));
            Assert.Empty(spy.Calls);

            Assert.Equal(0, room.StartPlay(file, false));
            Assert.Equal(0, room.StartPlay(file, false));
            // A second StartPlay during a play stops the current one before starting again, giving
            // this exact order of calls.
            Assert.Equal(new[] { "PlayMedia", "StopCurrentPlay", "PlayMedia" }, spy.Calls.Select(c => c[0]).ToArray());
            Assert.Equal(EDeviceWorkType.PLAY, room.CurrentWork);

            Assert.Equal(0, room.StopPlay());
            Assert.Equal(EDeviceWorkType.NoWork, room.CurrentWork);
            Assert.True(SentWithin(Voice(EGenericVoiceEvent.PlaybackCompleted), 1000));
        }

        [Fact]
        public void StartPlayJustAfterTheAnswerPlaysAgainAfterAChannelError()
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            Stopwatch sw = Stopwatch.StartNew();
            // The channel error is raised 150 ms after the play starts, while StartPlay is still
            // running.
            Later(150, () => room.OnMediaDeviceEvent(new CGenericMediaDeviceEvent(EGenericVoiceEvent.gen_EVENT_VOICE_CHANNEL_ERROR)));

            Assert.Equal(0, room.StartPlay(SilenceWav("long.wav", 10000), false));

            Assert.Equal(2, spy.Args("PlayMedia").Count);
            // StartPlay answers the error by playing again and returns only after the retry, at
            // least 2000 ms in; the 10 s prompt then keeps the room in PLAY.
            Assert.InRange(sw.ElapsedMilliseconds, 2000, 3500);
            Assert.Equal(EDeviceWorkType.PLAY, room.CurrentWork);
        }

        /// <summary>
        /// Rows: a play that stops on digits is stopped by digit 5; a play that does not is left
        /// running; and StopDTMFAsync called first cancels the stop on digits.
        /// </summary>
        [Theory]
        [InlineData(true, false, true)]
        [InlineData(false, false, false)]
        [InlineData(true, true, false)]
        public void AnOutOfBandDigitStopsAPlayStartedToStopOnDigitsUntilStopDTMFAsync(bool stopByDtmf, bool stopDtmfFirst, bool stopped)
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            Assert.Equal(0, room.StartPlay(SilenceWav("long.wav", 10000), stopByDtmf));
            if (stopDtmfFirst)
                Assert.Equal(0, room.StopDTMFAsync());

            _t.Pbx.Command("dtmf 2001 5");

            // Until returns false after 1000 ms when the play keeps running, so the rows that are
            // not stopped take at least a second.
            Assert.Equal(stopped, Until(() => room.CurrentWork == EDeviceWorkType.NoWork, 1000));
            // A stop by digit reaches the media control as exactly one StopCurrentPlay.
            Assert.Equal(stopped ? 1 : 0, spy.Args("StopCurrentPlay").Count);
        }

        #endregion

        #region Record

        /// <summary>
        /// For SPX the WAV is converted and removed; for WAV the target is the recorder's own file,
        /// so it stays.
        /// </summary>
        [Theory]
        [InlineData(EMediaFileType.SPX, ".spx", false)]
        [InlineData(EMediaFileType.WAV, ".wav", true)]
        public void StopRecordKeepsTheWavOnlyWhenNoConversionIsAsked(EMediaFileType type, string extension, bool wavKept)
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            string target = Path.Combine(_dir, "rec" + extension);

            Assert.Equal(0, room.StartRecord(target, type, false));
            // With no beep asked, nothing is played before recording.
            Assert.Empty(spy.Args("PlayMedia"));
            Thread.Sleep(300);
            Assert.InRange(room.StopRecord(), 300, 3000);

            Assert.True(File.Exists(target));
            // Until is false when the WAV is still there after 500 ms, so its negation is true
            // exactly when the WAV was kept; in the WAV row the 500 ms run out.
            Assert.Equal(wavKept, !Until(() => !File.Exists(Path.Combine(_dir, "rec.wav")), 500));
        }

        [Fact]
        public void StopRecordKeepsTheWavWhenItsConversionFails()
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            // the mp3 cannot be written: a folder has its name
            string target = Path.Combine(_dir, "rec.mp3");
            Directory.CreateDirectory(target);

            // StartRecord still succeeds: the failure only comes with the conversion StopRecord
            // starts.
            Assert.Equal(0, room.StartRecord(target, EMediaFileType.MP3, false));
            Thread.Sleep(300);
            Assert.InRange(room.StopRecord(), 300, 3000);

            // Until stays false for the whole 500 ms, showing the WAV was left in place after the
            // failed conversion.
            Assert.False(Until(() => !File.Exists(Path.Combine(_dir, "rec.wav")), 500));
        }

        [Fact]
        public void StartRecordDuringARecordIsInProgressAndAHangUpClosesTheRecordWithItsDuration()
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            string target = Path.Combine(_dir, "hang.wav");
            Assert.Equal(NoCommand, room.StopRecord());
            Assert.Equal(0, room.StartRecord(target, false));
            // A second StartRecord while one is running is refused without reaching the media
            // control, so Record is logged once.
            Assert.Equal(InProgress, room.StartRecord(Path.Combine(_dir, "b.wav"), false));
            Assert.Single(spy.Args("Record"));
            Thread.Sleep(500);

            // The hang-up comes from the far end; the room stops the record itself and logs its
            // duration, at least the 500 ms slept.
            _t.Pbx.Command("hangup 2001");

            Assert.True(Until(() => room.LastRecordDuration >= 500, 3000));
            Assert.Single(spy.Args("StopCurrentRecord"));
            Assert.True(SentWithin(Voice(EGenericVoiceEvent.RecordCompleted) + "  " + room.LastRecordDuration + " ms", 1000));
            // FileShare.ReadWrite lets the file be read even while another handle still has it
            // open for writing.
            using (var reader = new BinaryReader(File.Open(target, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // In the 44-byte header of a canonical PCM WAV the data size is the Int32 at
                // offset 40; at 8 kHz, 16 bits, mono there are 16 bytes per ms, so 8000 bytes read
                // as 500 ms.
                reader.ReadBytes(40);
                Assert.InRange(reader.ReadInt32() / 16, 500, 3000);
            }
        }

        #endregion

        #region Digits

        /// <summary>
        /// Rows: term 3 ends on the third digit whether the digits come one per line or three in
        /// one line; two digits time out unsuccessful; -1 ends on '#' and keeps only the '#' even
        /// after an earlier digit; -2 ends on '*' and gives an empty failed result for '#'. In
        /// every row collection is stopped.
        /// </summary>
        [Theory]
        [InlineData(3, "1 2 3", "123", true, true)]
        [InlineData(3, "1 2", "12", false, true)]
        [InlineData(3, "456", "456", true, true)]
        [InlineData(-1, "#", "#", true, true)]
        [InlineData(-1, "5 #", "#", true, true)]
        [InlineData(-2, "#", "", false, true)]
        [InlineData(-2, "*", "*", true, true)]
        public void WaitForDTMFEventEndsOnNDigitsOrOnHashOrStarFromOutOfBandDigits(int term, string digits, string expected, bool success, bool stopsCollection)
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            Assert.Equal(0, room.WaitForDTMFAsync(term));
            // each word is one console line: its digits arrive together
            string[] lines = digits.Split(' ');
            for (int i = 0; i < lines.Length; i++)
            {
                // Each iteration copies its word into its own variable; the lambdas would
                // otherwise share the loop counter, which has moved on by the time they run.
                string line = lines[i];
                // The words go out 300, 500 and 700 ms after the collection starts, all inside the
                // 1500 ms wait.
                Later(300 + 200 * i, () => _t.Pbx.Command("dtmf 2001 " + line));
            }

            CGenericMediaDeviceEvent evt = room.WaitForDTMFEvent(term, 1500).Single();

            Assert.Equal(expected, evt._dtmfEvent);
            Assert.Equal(success, evt._success);
            Assert.Equal(stopsCollection, spy.Args("StopGetDigits").Any());
        }

        #endregion

        #region Waits

        [Fact]
        public void TheWaitsGiveTheirTimeoutResultWhenNothingComes()
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            // More than a second is let pass after the call comes up before the waits start, as
            // the consultation row and the WaitForANYEvent test also do.
            Thread.Sleep(1100);
            Stopwatch sw = Stopwatch.StartNew();

            EConnectionState held = EConnectionState.CTI_CONNECTION_STATE_HELD;
            Failed(EGenericMediaDeviceEventType.CALL, room.waitForCallEvent(1, held, 200));
            Failed(EGenericMediaDeviceEventType.CALL, room.waitForCallEventInternal(1, held, 200, "internal"));
            Failed(EGenericMediaDeviceEventType.CALL, room.waitForConsultationCallEventInternal(1, 200, "internal"));
            Failed(EGenericMediaDeviceEventType.VOICE, room.WaitForVoiceEvent(1, EGenericVoiceEvent.PlaybackCompleted, 200));
            Failed(EGenericMediaDeviceEventType.VOICE, room.WaitForVoiceEventInternal(1, EGenericVoiceEvent.PlaybackCompleted, 200, "v"));
            // A conference wait that times out returns a single null entry instead of a failed
            // event.
            Assert.Null(room.WaitForConferenceEvent(1, EGenericConferenceEvent.GenericConferenceEvent_Added, 200).Single());
            // The internal conference wait instead returns an entry whose event holds FREE.
            Assert.Equal(EGenericConferenceEvent.FREE, room.WaitForConferenceEventInternal(1, EGenericConferenceEvent.OK, 200, "c").Single()._mediaDeviceEvent._confEvent);
            Failed(EGenericMediaDeviceEventType.DTMF, room.WaitForDTMFEvent(1, 200));
            Failed(EGenericMediaDeviceEventType.NONE, room.WaitForANYEvent(1, 200));

            // Nine waits of 200 ms run one after another, so at least 1800 ms; the extra 1500 ms
            // allows for overhead but catches a wait that ran far past its timeout.
            Assert.InRange(sw.ElapsedMilliseconds, 9 * 200, 9 * 200 + 1500);
        }

        [Fact]
        public void AConferenceWaitLeavesARunningVoiceWaitToEndOnAHangUp()
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            // The voice wait runs on a task with 6 s, so it is still pending during and after the
            // 500 ms conference wait.
            Task<CGenericMediaDeviceEvent[]> voice = Task.Run(() => room.WaitForVoiceEvent(1, EGenericVoiceEvent.PlaybackCompleted, 6000));
            Assert.Null(room.WaitForConferenceEvent(1, EGenericConferenceEvent.GenericConferenceEvent_Added, 500).Single());

            _t.Pbx.Command("hangup 2001");

            Assert.True(voice.Wait(3000));
            // The hang-up ends the voice wait well before its 6 s, with a RELEASE event last.
            Assert.Equal(EGenericMediaDeviceEventType.RELEASE, voice.Result.Last()._eventType);
        }

        [Theory]
        [InlineData("call")]
        [InlineData("callNoTimeout")]
        [InlineData("callInternal")]
        [InlineData("consultation")]
        [InlineData("voice")]
        [InlineData("voiceInternal")]
        [InlineData("conference")]
        [InlineData("conferenceInternal")]
        [InlineData("dtmf")]
        public void AHangUpEndsAWaitWithAClearEventExceptTheConsultationWait(string wait)
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            // Only the consultation wait is started more than a second after the call came up, as
            // in the timeout test.
            if (wait == "consultation")
                Thread.Sleep(1100);
            Func<CGenericMediaDeviceEvent> run;
            var held = EConnectionState.CTI_CONNECTION_STATE_HELD;
            switch (wait)
            {
                case "call": run = () => room.waitForCallEvent(1, held, 4000).Last(); break;
                case "callNoTimeout": run = () => room.waitForCallEvent(1, held); break;
                case "callInternal": run = () => room.waitForCallEventInternal(1, held, 4000, "internal").Last(); break;
                case "consultation": run = () => room.waitForConsultationCallEventInternal(1, 4000, "internal").Last(); break;
                case "voice": run = () => room.WaitForVoiceEvent(1, EGenericVoiceEvent.PlaybackCompleted, 4000).Last(); break;
                case "voiceInternal": run = () => room.WaitForVoiceEventInternal(1, EGenericVoiceEvent.PlaybackCompleted, 4000, "v").Last(); break;
                case "conference": run = () => room.WaitForConferenceEvent(1, EGenericConferenceEvent.GenericConferenceEvent_Added, 4000).Last()._mediaDeviceEvent; break;
                case "conferenceInternal": run = () => room.WaitForConferenceEventInternal(1, EGenericConferenceEvent.OK, 4000, "c").Last()._mediaDeviceEvent; break;
                default: run = () => room.WaitForDTMFEvent(1, 4000).Last(); break;
            }
            // the wait with no timeout reads the room's call when it wakes, and the Free that follows a
            // hang-up at once can hide the Disconnected from it: that wait is given the Disconnected alone
            if (wait == "callNoTimeout")
                Later(300, () => room.OnDeviceEvent(new CGenericEvent("", "", "", new[] { Disconnected(room.GetCurrentCco()) })));
            else
                Later(300, () => _t.Pbx.Command("hangup 2001"));

            // The wait runs on a task so the test can bound it to 3 s while the hang-up arrives
            // 300 ms in.
            Task<CGenericMediaDeviceEvent> task = Task.Run(run);
            Assert.True(task.Wait(3000));
            CGenericMediaDeviceEvent evt = task.Result;
            bool consultation = wait == "consultation";
            // Every wait but the consultation wait ends on the hang-up with a failed RELEASE; the
            // consultation wait returns a successful CALL event.
            Assert.Equal(consultation, evt._success);
            Assert.Equal(consultation ? EGenericMediaDeviceEventType.CALL : EGenericMediaDeviceEventType.RELEASE, evt._eventType);
        }

        [Fact]
        public void WaitForANYEventReturnsTheQueuedEventsAndWithATermTheDigitOfItsDTMFWait()
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            Thread.Sleep(1100);

            Later(300, () => _t.Pbx.Command("dtmf 2001 5"));
            // Without a term the wait returns the queued events, here just the one digit.
            CGenericMediaDeviceEvent[] evts = room.WaitForANYEvent(1, 2000);
            Assert.Equal("5", evts.Single()._dtmfEvent);
            Assert.Equal(EGenericMediaDeviceEventType.DTMF, evts[0]._eventType);

            Thread.Sleep(1100);
            Later(300, () => _t.Pbx.Command("dtmf 2001 7"));
            // With a term the digit is among the events returned, possibly with others, so
            // Contains is used instead of Single.
            evts = room.WaitForANYEvent(1, 1, 2000);
            Assert.Contains(evts, e => e._eventType == EGenericMediaDeviceEventType.DTMF && e._dtmfEvent == "7");
        }

        #endregion

        #region Video

        [Fact]
        public void AVideoCCoOfTheBusyAudioCallFreesTheAudioSideAndItsDisconnectionFreesTheVideoSide()
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            // Kept to build a video call with the same id as the busy audio call.
            string ccoId = room.GetCurrentCco().m_ccoId;

            room.OnDeviceEvent(new CGenericEvent("", "", "", new[] { VideoCCo(room, ccoId, EConnectionState.Established) }));

            // The room frees its audio side in response on another thread, so this is polled.
            Assert.True(Until(() => room.IsCurrentCCOFree, 2000));
            Assert.True(SentWithin(EGenericMediaDeviceEventType.CONFERENCE + " " + EGenericConferenceEvent.Left, 1000));
            // the fake audio Free frees the audio side alone, once: the video call stays up
            Assert.False(SentWithin(EGenericMediaDeviceEventType.CONFERENCE + " " + EGenericConferenceEvent.DisConnected, 1000));
            Assert.Equal(ECCoState.Active, room.VideoCCoState);
            // The freed audio call is logged exactly once, as "call <id> Free ".
            Assert.Single(Regex.Matches(_t.Console.ToString(), "call " + ccoId + " " + ECCoState.Free + " "));

            // Disconnecting the video call ends the video side too, logged as CONFERENCE
            // DisConnected.
            room.OnDeviceEvent(new CGenericEvent("", "", "", new[] { VideoCCo(room, ccoId, EConnectionState.Disconnected) }));

            Assert.Equal(ECCoState.CCO_STATE_NOT_USED, room.VideoCCoState);
            Assert.True(SentWithin(EGenericMediaDeviceEventType.CONFERENCE + " " + EGenericConferenceEvent.DisConnected, 1000));
        }

        [Fact]
        public void AnAudioCCoOfTheBusyVideoCallFreesTheVideoSide()
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            // "V1" is not the audio call's id, so the audio call stays busy beside the video call.
            room.OnDeviceEvent(new CGenericEvent("", "", "", new[] { VideoCCo(room, "V1", EConnectionState.Established) }));
            Assert.Equal(ECCoState.Active, room.VideoCCoState);
            Assert.False(room.IsCurrentCCOFree);

            CGenericCCo audio = VideoCCo(room, "V1", EConnectionState.Established);
            // The same call again but with an audio connection frees the video side while the
            // audio call remains.
            audio.m_Connections[0].m_mediaType = EMediaType.Audio;
            room.OnDeviceEvent(new CGenericEvent("", "", "", new[] { audio }));

            Assert.True(Until(() => room.VideoCCoState == ECCoState.CCO_STATE_NOT_USED, 2000));
            Assert.False(room.IsCurrentCCOFree);
        }

        [Fact]
        public void AfterAVideoCallTurnedAudioANewVideoCallIsPlaced()
        {
            CMediaRoom room = _t.Booked("2001");
            room.StartDeviceMonitorEvent("user-2001");
            room.OnDeviceEvent(new CGenericEvent("", "", "", new[] { VideoCCo(room, "V1", EConnectionState.Established) }));
            CGenericCCo audio = VideoCCo(room, "V1", EConnectionState.Established);
            audio.m_Connections[0].m_mediaType = EMediaType.Audio;
            room.OnDeviceEvent(new CGenericEvent("", "", "", new[] { audio }));

            // the fake free of the video side ends its video work, and the room lets it go 1 s later
            Assert.True(SentWithin(EGenericMediaDeviceEventType.CONFERENCE + " " + EGenericConferenceEvent.DisConnected, 1000));
            // Waits past that second so the video side is released before the new video call is
            // placed.
            Thread.Sleep(1100);
            Assert.Equal(0, room.MakeCallVideo("1001", EMediaType.Video, ""));
            Assert.True(Until(() => room.VideoCCoState == ECCoState.Active, 3000));
        }

        #endregion

        #region No call, no media control

        [Fact]
        public void WithNoCallTheMediaCommandsAreNoCallPending()
        {
            CMediaRoom room = _t.Booked("2002");
            // Without CallUp the room is booked but has no call; the spy still records anything
            // reaching the media control.
            Spy spy = new Spy(room._mediaControl);
            room._mediaControl = spy;

            Assert.Equal(NoCall, room.StartPlay("welcome.wav", false));
            Assert.Equal(NoCall, room.StopPlay());
            Assert.Equal(NoCall, room.StartRecord(Path.Combine(_dir, "x.wav"), false));
            Assert.Equal(NoCall, room.WaitForDTMFAsync(1));
            Assert.Equal(NoCall, room.StopDTMFAsync());
            // PlayMedia returns nothing, so only the empty Calls list shows it did not reach the
            // media control either.
            room.PlayMedia("welcome.wav", false);
            Assert.Empty(spy.Calls);
        }

        [Fact]
        public void WithoutMediaControlTheMediaCommandsAreDeviceNotConnected()
        {
            CMediaRoom room = CallUp("2001", out Spy spy);
            // With the media control removed after the call is up, every command including
            // StopRecord reports the device as not connected and no work is started.
            room._mediaControl = null;

            Assert.Equal(NotConnected, room.StartPlay("welcome.wav", false));
            Assert.Equal(NotConnected, room.StopPlay());
            Assert.Equal(NotConnected, room.StartRecord(Path.Combine(_dir, "x.wav"), false));
            Assert.Equal(NotConnected, room.StopRecord());
            Assert.Equal(NotConnected, room.WaitForDTMFAsync(1));
            Assert.Equal(NotConnected, room.StopDTMFAsync());
            Assert.Equal(NotConnected, room.AddVideoOnCall());
            Assert.Equal(NotConnected, room.StopVideoOnCall());
            Assert.Equal(EDeviceWorkType.NoWork, room.CurrentWork);
        }

        #endregion

        #region Helpers

        // A booked room with a call it placed, answered by the far end, its media control seen by a spy.
        private CMediaRoom CallUp(string device, out Spy spy)
        {
            CMediaRoom room = _t.Booked(device);
            room.StartDeviceMonitorEvent("user-" + device);
            // The spy wraps the room's own media control, so commands still reach it and are
            // logged on the way.
            spy = new Spy(room._mediaControl);
            room._mediaControl = spy;
            Assert.Equal(0, room.MakeCallWaitForEstablished("0612345678", 3000));
            // the answer comes on the Originating call first: the call is up once it is Active
            Assert.True(Until(() => room.GetCurrentCco().m_ccoState == ECCoState.Active, 2000));
            return room;
        }

        private static void Later(int ms, Action action)
        {
            // A background thread lets the test thread block in a wait meanwhile, and does not
            // keep the test process alive if the action is still pending.
            new Thread(() => { Thread.Sleep(ms); action(); }) { IsBackground = true }.Start();
        }

        private static bool Until(Func<bool> condition, int ms)
        {
            // Checks the condition at least once, then every 20 ms; returns true as soon as it
            // holds and false once more than ms have passed, so 1000 ms allows about 50 checks.
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > ms)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        // A call object of the room's device whose one connection is a video connection.
        private static CGenericCCo VideoCCo(CMediaRoom room, string ccoId, EConnectionState state)
        {
            CGenericConnection conn = new CGenericConnection(room._domainGuid, room._deviceGuid, "VC-" + ccoId);
            // A fresh call log id per object, so two objects built with the same call id still
            // differ here.
            conn.m_callLogId = "VLOG-" + Guid.NewGuid().ToString("N");
            conn.m_deviceNumber = room._deviceNumber;
            conn.m_connectionDirection = EConnectionDirection.Origination;
            conn.m_mediaType = EMediaType.Video;
            // Only the connection takes the given state; the call object itself is Active even
            // when a Disconnected state is asked.
            conn.m_currentState = state;
            conn.m_Users = new CGenericUser[] { new CContact(string.Empty, "0612345678") };
            // The last active connection id points at the single connection, so it is the one
            // found as the call's active connection.
            return new CGenericCCo { m_Id = ccoId, m_ccoId = ccoId, m_ccoState = ECCoState.Active, m_lastActiveConnexionId = conn.m_connectionId, m_Connections = new[] { conn } };
        }

        // The call as the far end's hang-up reports it, before the call is freed.
        private static CGenericCCo Disconnected(CGenericCCo call)
        {
            // Only the first connection's state changes; the call passed in must have at least one
            // connection.
            CGenericCCo cco = CTools.CopyObject<CGenericCCo, CGenericCCo>(call);
            cco.m_Connections[0].m_currentState = EConnectionState.Disconnected;
            return cco;
        }

        private static void Failed(EGenericMediaDeviceEventType type, CGenericMediaDeviceEvent[] evts)
        {
            // Single requires exactly one event, so a wait that returns several fails here too.
            Assert.Equal(type, evts.Single()._eventType);
            Assert.False(evts[0]._success);
        }

        private static string Voice(EGenericVoiceEvent evt)
        {
            // Builds the text the room writes for a voice event from the enum names, e.g. "VOICE
            // PlaybackCompleted".
            return EGenericMediaDeviceEventType.VOICE + " " + evt;
        }

        private bool SentWithin(string text, int ms)
        {
            // Polls the Console text until it contains the given text or ms have passed.
            return Until(() => _t.Console.ToString().Contains(text), ms);
        }

        // A WAV of silence (8 kHz, 16 bits, mono) of the given length.
        private string SilenceWav(string name, int ms)
        {
            string path = Path.Combine(_dir, name);
            // 8000 samples of 2 bytes per second make 16 bytes per ms, so 800 ms gives 12800 bytes
            // of data.
            int size = ms * 16;
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // The RIFF size counts everything after its own 8 bytes: the 36 bytes of WAVE id,
                // fmt chunk and data chunk header, plus the data.
                w.Write("RIFF".ToCharArray()); w.Write(36 + size); w.Write("WAVEfmt ".ToCharArray());
                // The fmt chunk: a 16-byte body, PCM format 1, one channel, 8000 Hz, 16000 bytes
                // per second.
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000);
                // Block align of 2 bytes and 16 bits per sample, then the data chunk header with
                // its size.
                w.Write((short)2); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(size);
                // Zero samples are silence in 16-bit PCM.
                w.Write(new byte[size]);
            }
            return path;
        }

        // The room's media control: the media server stand-in, with each command it was given.
        private class Spy : IGenericMediaControlInterface
        {
            public readonly IGenericMediaControlInterface Inner;
            /// <summary>
            /// Each entry is the command name followed by its arguments as text; it is filled from
            /// whichever threads call the media control.
            /// </summary>
            public readonly List<string[]> Calls = new List<string[]>();

            public Spy(IGenericMediaControlInterface inner) { Inner = inner; }

            public List<string[]> Args(string command)
            {
                // Returns a new list built under the lock, so the caller can count and index it
                // while other threads keep logging.
                lock (Calls) return Calls.Where(c => c[0] == command).ToList();
            }

            private int Log(int ret, params object[] call)
            {
                // "" + o gives each argument's string form, so ints and bools compare as text,
                // e.g. "3" or "False".
                lock (Calls) Calls.Add(call.Select(o => "" + o).ToArray());
                return ret;
            }

            /// <summary>
            /// Each logged method calls the inner control first, logs after it returns and passes
            /// its result back unchanged.
            /// </summary>
            public int PlayMedia(string c, string f, int t, bool s) { return Log(Inner.PlayMedia(c, f, t, s), "PlayMedia", c, f, t, s); }
            public int StopCurrentPlay(string c) { return Log(Inner.StopCurrentPlay(c), "StopCurrentPlay", c); }
            public int Record(string c, string f, int t) { return Log(Inner.Record(c, f, t), "Record", c, f, t); }
            public int StopCurrentRecord(string c) { return Log(Inner.StopCurrentRecord(c), "StopCurrentRecord", c); }
            public int WaitForDTMFAsync(int term) { return Log(Inner.WaitForDTMFAsync(term), "WaitForDTMFAsync", term); }
            public int StopGetDigits(string c) { return Log(Inner.StopGetDigits(c), "StopGetDigits", c); }
            /// <summary>
            /// The mute and conference commands pass straight through without being logged.
            /// </summary>
            public int MuteMicrophone(string c, bool m) { return Inner.MuteMicrophone(c, m); }
            public int MuteSpeaker(string c, bool m) { return Inner.MuteSpeaker(c, m); }
            public int MuteChannelReceiver(string c, bool m) { return Inner.MuteChannelReceiver(c, m); }
            public int AddVideoOnCall(string c) { return Log(Inner.AddVideoOnCall(c), "AddVideoOnCall", c); }
            public int StopVideoOnCall(string c) { return Log(Inner.StopVideoOnCall(c), "StopVideoOnCall", c); }
            public int JoinConferenceCall(string f, string c) { return Inner.JoinConferenceCall(f, c); }
            public int DropConference(string f) { return Inner.DropConference(f); }
        }

        #endregion
    }
}
