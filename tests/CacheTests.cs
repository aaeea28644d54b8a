/*
 * Tests the process-wide session cache, the conference cache with its shared media-channel pool,
 * the per-device event queue, the double-delivery filter and the named one-at-a-time gate. The
 * caches are singletons that keep state between tests, so each test uses its own device numbers,
 * room ids and conference ids. WithSessionsAlone and WithMediaChannels take the cache's own lock,
 * set the shared state aside, run the test and put the state back in a finally block, even when an
 * assertion fails. Several tests wait on wall-clock limits (session expiry, event replay window,
 * double-delivery window, operation timeout) by polling or sleeping past them, so they run
 * serially with the assembly's parallelisation switched off.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.MediaService;
using TWS_Constants;
using Xunit;

namespace MediaService.Tests
{
    /// <summary>
    /// The caches and helpers. The caches are process-wide singletons: each test uses
    /// its own device numbers, room ids and conference ids.
    /// </summary>
    public class CacheTests
    {
        /// <summary>
        /// Shared domain for most sessions and conferences here; the room-count test uses a fresh
        /// GUID domain instead, so its per-domain sums see only its own conferences.
        /// </summary>
        private const string Domain = "d0a1b2c3-0000-4000-8000-000000000001";

        /// <summary>
        /// Returns the singleton on each read, so every test works on the same cache instance.
        /// </summary>
        private static CSessionDeviceIDCache Sessions
        {
            get { return CSessionDeviceIDCache.Instance; }
        }

        private static CConferenceSessionIdCache Conferences
        {
            get { return CConferenceSessionIdCache.Instance; }
        }

        /// <summary>
        /// A session bound to a room (so it does not expire) on a device, as the application's
        /// layer makes it.
        /// </summary>
        private static string NewSession(string device, string domain = Domain)
        {
            string key = Sessions.GetNewSessionId(domain, "TWS-MSR");
            // Binding the session to a room id ("room-" plus its key) and a device keeps it from
            // expiring; the expiry test shows a session without a room goes after about ten
            // seconds.
            Sessions.Add(key, "room-" + key, domain, "TWS-MSR", device);
            return key;
        }

        private static void RemoveSessions(params string[] keys)
        {
            // Takes the same monitor WithSessionsAlone holds while it swaps the cache contents, so
            // a removal cannot land in the middle of a snapshot or restore.
            lock (Sessions)
            {
                foreach (string key in keys)
                    Sessions.Remove(key);
            }
        }

        /// <summary>
        /// Runs a test with the session cache holding only what the test adds (other tests leave
        /// sessions on the shipped devices), then puts the other sessions back.
        /// </summary>
        private static void WithSessionsAlone(Action test)
        {
            lock (Sessions)
            {
                // ToList copies the pairs before Clear, so the snapshot survives; the test then
                // runs on an empty cache, where "first session in the cache" is simply the session
                // it added.
                var saved = Sessions.ToList();
                Sessions.Clear();
                try
                {
                    // C# locks are reentrant on the same thread, so the test body can call
                    // Sessions members that lock the cache without deadlocking.
                    test();
                }
                finally
                {
                    Sessions.Clear();
                    // Clears what the test added, then re-adds the saved pairs through the
                    // key/value Add, so the other tests' sessions come back even after a failed
                    // assertion.
                    saved.ForEach(kv => Sessions.Add(kv.Key, kv.Value));
                }
            }
        }

        // ---------------------------------------------------------------- sessions

        [Fact]
        public void SessionBoundToARoomAcceptsOneCallFromItsNumberAndKnowsItsUserAndCalls()
        {
            var rooms = new CTestRooms();
            // The room takes its id before the cache is emptied; inside, the test binds a new
            // session to that id itself.
            CMediaRoom room = rooms.Booked("2001");
            WithSessionsAlone(() =>
            {
                string sid = Sessions.GetNewSessionId(Domain, "TWS-MSR");
                // A new session has no room yet, so its value is empty; an unknown key gives an
                // error message instead of throwing.
                Assert.Equal("", Sessions.GetValue(sid).Result);
                Assert.Equal(EError.SESSION_ID_NOT_EXIST.ToString(), Sessions.GetValue("no-such-session").ErrorMessage);

                // The application's layer binds the session to the room it booked; the first
                // domain and application stay.
                Sessions.Add(sid, room.GetId(), "another-domain", "TWS-PHP", "2001");
                // After Add, the value is the room id, while domain and application are still the
                // ones given to GetNewSessionId, not "another-domain" and "TWS-PHP".
                Assert.Equal(room.GetId(), Sessions.GetValue(sid).Result);
                Assert.Equal(Domain, Sessions.GetDomainGuidWithSessionId(sid));
                Assert.Equal("TWS-MSR", Sessions.GetAppWithSessionId(sid));
                Assert.Equal(sid, Sessions.GetKeyWithSessionRoomId(room.GetId()));
                // The room reads its monitoring user through the session bound to its id, so
                // setting UserGuid on the cache entry is visible on the room.
                Sessions[sid].UserGuid = "user-18";
                Assert.Equal("user-18", room.MonitorEventUserGuid);

                // The room stores its filter in its session; a call from the PBX (outside prefix)
                // finds the session once.
                Assert.Equal(0, room.AcceptCallFrom("0612345678", ""));
                Assert.Equal("0612345678", Sessions[sid].AcceptFrom);
                // Example: the filter is 0612345678, a caller of 00699999999 matches nothing,
                // 00612345678 matches once, and the session is then claimed, so the same lookup a
                // third time finds nothing.
                Assert.Equal("", Sessions.GetKeyWithContactsToAccept("2001", "00699999999", ""));
                Assert.Equal(sid, Sessions.GetKeyWithContactsToAccept("2001", "00612345678", ""));
                Assert.Equal("", Sessions.GetKeyWithContactsToAccept("2001", "00612345678", ""));

                // AddCallId returns 0 for a new id and -251 for a duplicate or an empty one; the
                // stored id then leads back to the session key.
                Assert.Equal(0, Sessions[sid].AddCallId("call-18"));
                Assert.Equal(-251, Sessions[sid].AddCallId("call-18"));
                Assert.Equal(-251, Sessions[sid].AddCallId(""));
                Assert.Equal(sid, Sessions.GetKeyWithCallId("call-18"));
                Assert.Equal("", Sessions.GetKeyWithCallId("call-18-unknown"));
            });
        }

        [Fact]
        public void ContactLookupNormalisesNumbersAndGivesEachCallToTheFirstUnclaimedMatchingSession()
        {
            // Two sessions per device, each bound to a room, so none of them expires while the
            // test runs.
            string s1 = NewSession("7101"), s2 = NewSession("7101"), s3 = NewSession("7102"), s4 = NewSession("7102");
            try
            {
                // For an external application a number is kept as written; otherwise it goes
                // through the dialing plan and loses its asterisks.
                Sessions.AcceptCallFrom(s1, "0612345678", "");
                // Example: "0 0612-345 678" is stored as 0612345678 and "*7101*" as 7101.
                Sessions.AcceptCallFrom(s2, "0 0612-345 678", "*7101*", false);
                Assert.Equal("0612345678", Sessions[s2].AcceptFrom);
                Assert.Equal("7101", Sessions[s2].AcceptFrom2);

                // Right device and second number but wrong caller: nothing matches.
                Assert.Equal("", Sessions.GetKeyWithContactsToAccept("7101", "00699999999", "7101"));
                // A set second number must match, even an empty one.
                Assert.Equal(s1, Sessions.GetKeyWithContactsToAccept("7101", "00612345678", ""));
                Assert.Equal(s2, Sessions.GetKeyWithContactsToAccept("7101", "00612345678", "7101"));
                Assert.Equal("", Sessions.GetKeyWithContactsToAccept("7101", "00612345678", "7101"));

                // An empty first number accepts any caller on the session's device; of two
                // sessions that match, the first in the cache wins and the other takes the next call.
                Sessions.AcceptCallFrom(s3, "", "2001");
                Sessions.AcceptCallFrom(s4, "", "2001");
                string first;
                // Reads the cache order under the lock to learn which of s3 and s4 the lookup will
                // take first, without assuming insertion order.
                lock (Sessions) first = Sessions.Keys.First(k => k == s3 || k == s4);
                // The empty caller filter still needs the right device, so a call on 7103 finds
                // neither session.
                Assert.Equal("", Sessions.GetKeyWithContactsToAccept("7103", "00612345678", "2001"));
                Assert.Equal(first, Sessions.GetKeyWithContactsToAccept("7102", "00612345678", "2001"));
                // The winner is claimed by the first call, so the same call a second time goes to
                // the other session.
                Assert.Equal(first == s3 ? s4 : s3, Sessions.GetKeyWithContactsToAccept("7102", "00612345678", "2001"));
            }
            finally
            {
                // Bound sessions never expire, so they must be removed or they stay in the
                // singleton for later tests.
                RemoveSessions(s1, s2, s3, s4);
            }
        }

        [Fact]
        public void ContactLookupOfASessionWithoutDomainStillChecksDeviceAndNumber()
        {
            // Alone in the cache, the domain-less session is the first one the lookup reads.
            WithSessionsAlone(() =>
            {
                // Created with an empty domain, as the test name says; the cache is emptied first
                // so this session is the only one the lookup reads.
                string s = NewSession("7106", "");
                Sessions.AcceptCallFrom(s, "0612345678", "");
                // Wrong device and wrong caller give nothing; the right device with the caller
                // written exactly as the filter gives the session.
                Assert.Equal("", Sessions.GetKeyWithContactsToAccept("7107", "0699999999", ""));
                Assert.Equal(s, Sessions.GetKeyWithContactsToAccept("7106", "0612345678", ""));
            });
        }

        [Fact]
        public void VideoLookupMatchesDeviceAndNormalisedCallerOnce()
        {
            string s = NewSession("7103");
            try
            {
                // Video filter of 0612345678 on device 7103; below, a wrong caller or a wrong
                // device finds nothing, 00612345678 on 7103 matches once, and the second try finds
                // nothing.
                Sessions.AcceptVideoCallFrom(s, "0612345678");
                Assert.Equal("", Sessions.GetKeyWithVideoContactToAccept("7103", "00699999999"));
                Assert.Equal("", Sessions.GetKeyWithVideoContactToAccept("7104", "00612345678"));
                Assert.Equal(s, Sessions.GetKeyWithVideoContactToAccept("7103", "00612345678"));
                Assert.Equal("", Sessions.GetKeyWithVideoContactToAccept("7103", "00612345678"));
                // After the match the session's video number reads back empty by room id.
                Assert.Equal("", Sessions.GetAcceptVideoFromNumberWithSessionRoomId("room-" + s));
            }
            finally
            {
                RemoveSessions(s);
            }
        }

        [Fact]
        public void RoomlessSessionExpiresAfterTenSecondsAndASessionWithARoomStays()
        {
            string roomless = Sessions.GetNewSessionId(Domain, "TWS-MSR");
            string withRoom = NewSession("7105");
            var watch = Stopwatch.StartNew();
            try
            {
                bool present = true;
                // Polls every 250 ms for up to 16 s, under the lock, until the room-less session
                // is gone.
                while (present && watch.ElapsedMilliseconds < 16000)
                {
                    Thread.Sleep(250);
                    lock (Sessions) present = Sessions.ContainsKey(roomless);
                }
                Assert.False(present);
                // Removal must come after more than 9.5 s, a margin under the ten-second lifetime
                // for timer granularity.
                Assert.True(watch.ElapsedMilliseconds > 9500, "removed after " + watch.ElapsedMilliseconds + " ms");
                lock (Sessions) Assert.True(Sessions.ContainsKey(withRoom));
            }
            finally
            {
                // Removing the already expired key is harmless here; the bound session would
                // otherwise stay.
                RemoveSessions(roomless, withRoom);
            }
        }

        // ---------------------------------------------------------------- conferences

        [Fact]
        public void ConferenceGivesConfereesCodesAndAChannelAndGoesWhenTheLastLeaves()
        {
            string id = Conferences.GetNewConferenceId(Domain);
            // A new conference id is a GUID; passing an existing id gives that id back.
            Assert.True(Guid.TryParse(id, out _));
            Assert.Equal(id, Conferences.GetNewConferenceId(Domain, id));
            Assert.Equal(EError.NoError, Conferences.Add(Domain, id, "room-19a"));
            Assert.Equal(EError.NoError, Conferences.Add(Domain, id, "room-19b"));
            // The same room joining twice is refused with InternalError.
            Assert.Equal(EError.InternalError, Conferences.Add(Domain, id, "room-19a"));

            // Each conferee gets a code from 1000 to 9998 that leads back to its conference.
            int code = Conferences[id].SessionRoomIDsAndCodes["room-19a"];
            Assert.InRange(code, 1000, 9998);
            Assert.Equal(id, Conferences.GetConferenceIdByConfereeCode(code));
            // A public conference takes a numbered channel and marks it used in the static pool.
            int media = int.Parse(Conferences.GetConferenceIdForMediaControl(id));
            Assert.True(CConfSessionData.MediaControlConferenceIDListUsedOrNot[media]);

            // The private conference tied to a public one is made once and then returned again; it
            // gets no channel (-1), and an unknown conference id yields an empty string.
            string priv = Conferences.GetConferenceIdPrivateOrCreateNew(Domain, id);
            Assert.True(Guid.TryParse(priv, out _));
            Assert.Equal(priv, Conferences.GetConferenceIdPrivateOrCreateNew(Domain, id));
            Assert.Equal("-1", Conferences.GetConferenceIdForMediaControl(priv));
            Conferences.SetSIPConferenceCreated(priv);
            Assert.True(Conferences.IsSIPConferenceCreated(priv));
            Assert.Equal("", Conferences.GetConferenceIdPrivateOrCreateNew(Domain, Guid.NewGuid().ToString()));

            Conferences.SetSIPConferenceCreated(id);
            Assert.True(Conferences.IsSIPConferenceCreated(id));
            // With the conference flagged created, removing room-19a leaves room-19b as the last
            // conferee.
            Conferences.RemoveConfereeId(id, "room-19a");
            Assert.False(Conferences.IsConfereeRoomIdIn(id, "room-19a"));
            Assert.True(Conferences.IsConfereeRoomIdIn(id, "room-19b"));
            Assert.False(Conferences.IsAConferenceEmpty(id));
            Assert.True(Conferences.IsTheLastConferenceDevice(id, "room-19b"));

            // Removing the last conferee drops the conference; a lookup for the missing id then
            // gives -2 and its channel is free again.
            Conferences.RemoveConfereeId(id, "room-19b");
            Assert.False(Conferences.ContainsKey(id));
            Assert.Equal("-2", Conferences.GetConferenceIdForMediaControl(id));
            Assert.False(CConfSessionData.MediaControlConferenceIDListUsedOrNot[media]);
        }

        [Fact]
        public void MediaChannelPoolGivesPublicConferencesTheLowestFreeChannelAndPrivateOnesNone()
        {
            // A requested id that is not a GUID is replaced with a new GUID.
            string a = Conferences.GetNewConferenceId(Domain, "not-a-guid");
            Assert.True(Guid.TryParse(a, out _));
            string b = Conferences.GetNewConferenceId(Domain);
            int ma = int.Parse(Conferences.GetConferenceIdForMediaControl(a));
            int mb = int.Parse(Conferences.GetConferenceIdForMediaControl(b));
            Assert.NotEqual(ma, mb);

            // A private conference uses no channel, and its removal frees none.
            string p = Guid.NewGuid().ToString();
            // The last argument makes the conference private: no channel, and its removal frees
            // none.
            Conferences.Add(Domain, p, "room-pool-p", true);
            Assert.Equal("-1", Conferences.GetConferenceIdForMediaControl(p));
            Conferences.RemoveConferenceId(p);

            Conferences.RemoveConferenceId(a);
            Assert.False(CConfSessionData.MediaControlConferenceIDListUsedOrNot[ma]);
            string c = Conferences.GetNewConferenceId(Domain);
            // Example: removing a frees channel ma, and the next new conference gets ma back, as
            // the lowest free channel.
            Assert.Equal(ma.ToString(), Conferences.GetConferenceIdForMediaControl(c));
            Conferences.RemoveConferenceId(b);
            Conferences.RemoveConferenceId(c);
        }

        /// <summary>
        /// Runs a test with a channel pool built afresh, as at the start of a service that set
        /// CountAllMediaChannels, then puts the shared pool back.
        /// </summary>
        private static void WithMediaChannels(int channels, Action test)
        {
            // Reflection on the private static pool field; setting it to null makes the pool be
            // built again from CountAllMediaChannels, and both values are restored in finally.
            FieldInfo pool = typeof(CConfSessionData).GetField("_mediaControlConferenceIDListUsedOrNot", BindingFlags.NonPublic | BindingFlags.Static);
            lock (Conferences)
            {
                object saved = pool.GetValue(null);
                int savedChannels = CConfSessionData.CountAllMediaChannels;
                pool.SetValue(null, null);
                CConfSessionData.CountAllMediaChannels = channels;
                try
                {
                    test();
                }
                finally
                {
                    pool.SetValue(null, saved);
                    CConfSessionData.CountAllMediaChannels = savedChannels;
                }
            }
        }

        [Fact]
        public void TenMediaChannelsAreHandedOutFromOneAndNoHigherNumber()
        {
            WithMediaChannels(10, () =>
            {
                string a = Conferences.GetNewConferenceId(Domain);
                // With ten channels the first one handed out is 1; slot 10 is free while slot 11
                // reads as used, so no number above the count is ever given.
                Assert.Equal("1", Conferences.GetConferenceIdForMediaControl(a));
                Assert.False(CConfSessionData.MediaControlConferenceIDListUsedOrNot[10]);
                Assert.True(CConfSessionData.MediaControlConferenceIDListUsedOrNot[11]);
                Conferences.RemoveConferenceId(a);
            });
        }

        [Fact]
        public void ConferenceFindingNoFreeMediaChannelTakesNoneOfAnotherConference()
        {
            WithMediaChannels(2, () =>
            {
                // Two channels: a and b take both.
                string a = Conferences.GetNewConferenceId(Domain), b = Conferences.GetNewConferenceId(Domain);
                string c = Conferences.GetNewConferenceId(Domain);
                // c finds no free channel and gets -2; removing it must leave a's channel 1 marked
                // used.
                Assert.Equal("-2", Conferences.GetConferenceIdForMediaControl(c));
                Conferences.RemoveConferenceId(c);
                Assert.True(CConfSessionData.MediaControlConferenceIDListUsedOrNot[1]);
                Conferences.RemoveConferenceId(a);
                Conferences.RemoveConferenceId(b);
            });
        }

        [Fact]
        public void ConfereeCodeFindsTheConferenceOfItsRoomAmongManyRooms()
        {
            // 25 conferences with 20 rooms each gives 500 codes; each must lead back to its own
            // conference, none to another one.
            var conferences = Enumerable.Range(0, 25).Select(i => Conferences.GetNewConferenceId(Domain)).ToList();
            foreach (string id in conferences)
                for (int r = 0; r < 20; r++)
                    Conferences.Add(Domain, id, "room-code-" + id + "-" + r);
            foreach (string id in conferences)
                foreach (int code in Conferences[id].SessionRoomIDsAndCodes.Values)
                    Assert.Equal(id, Conferences.GetConferenceIdByConfereeCode(code));
            conferences.ForEach(id => Conferences.RemoveConferenceId(id));
        }

        [Fact]
        public void RoomCountsArePerConferenceNeverNegativeAndSumOnlyPublicConferencesOfTheDomain()
        {
            string domain = Guid.NewGuid().ToString();
            string pub1 = Conferences.GetNewConferenceId(domain), pub2 = Conferences.GetNewConferenceId(domain);
            string priv = Guid.NewGuid().ToString();
            Conferences.Add(domain, pub1, "room-cnt-1");
            Conferences.Add(domain, pub1, "room-cnt-2");
            Conferences.Add(domain, pub2, "room-cnt-3");
            Conferences.Add(domain, priv, "room-cnt-4", true);
            // Example: pub1 reserves 3 then drops 1, giving 2; pub2 reserves 1 then drops 2 and
            // stops at 0, not -1.
            Conferences.SetCountReservedMediaRooms(pub1, 3);
            Conferences.SetCountReservedMediaRooms(pub2, 1);
            Conferences.SetCountReservedMediaRooms(priv, 5);
            Conferences.Decrease1ReservedMediaRooms(pub1);
            Conferences.Decrease1ReservedMediaRooms(pub2);
            Conferences.Decrease1ReservedMediaRooms(pub2);

            Assert.Equal(2, Conferences.CountUsedAndReservedMediaRoomsForThisConference(pub1));
            Assert.Equal(0, Conferences.CountUsedAndReservedMediaRoomsForThisConference(pub2));
            // Domain sum 2 + 0 = 2: the private conference's 5 are left out; the used count 3 is
            // rooms 1 to 3, without the private room 4.
            Assert.Equal(2, Conferences.CountDomainReservedMediaRoomsAndNotUsedYet(domain));
            Assert.Equal(3, Conferences.CountDomainCurrentUsedMediaRooms(domain));
            Conferences.RemoveConferenceId(pub1);
            Conferences.RemoveConferenceId(pub2);
        }

        [Fact]
        public void RemovingConfereesDropsOnlyAConferenceFlaggedCreatedWhenItsLastRoomLeaves()
        {
            string unflagged = Conferences.GetNewConferenceId(Domain);
            Conferences.Add(Domain, unflagged, "room-rm-1");
            // Without the created flag the conference stays in the cache even when empty.
            Conferences.RemoveConfereeId(unflagged, "room-rm-1");
            Assert.True(Conferences.IsAConferenceEmpty(unflagged));
            Assert.True(Conferences.ContainsKey(unflagged));

            string flagged = Conferences.GetNewConferenceId(Domain);
            Conferences.Add(Domain, flagged, "room-rm-a");
            Conferences.Add(Domain, flagged, "room-rm-b");
            Conferences.SetSIPConferenceCreated(flagged);
            Assert.False(Conferences.IsTheLastConferenceDevice(flagged, "room-rm-a"));
            // Removing a room that never joined changes nothing.
            Conferences.RemoveConfereeId(flagged, "room-rm-unknown");
            Assert.False(Conferences.IsAConferenceEmpty(flagged));
            Conferences.RemoveConfereeId(flagged, "room-rm-b");
            // Once room-rm-b has left it is no longer in the conference, so it cannot be its last
            // room.
            Assert.False(Conferences.IsTheLastConferenceDevice(flagged, "room-rm-b"));
            Assert.True(Conferences.ContainsKey(flagged));
            // The flagged conference goes only when its last room, room-rm-a, leaves.
            Conferences.RemoveConfereeId(flagged, "room-rm-a");
            Assert.False(Conferences.ContainsKey(flagged));
            Conferences.RemoveConferenceId(unflagged);
        }

        // ---------------------------------------------------------------- event queue

        [Fact]
        public void EventQueueReplaysRecentEventsToANewSessionAndDropsThemAfterOneSecond()
        {
            var queue = new EventQueue<CGenericMediaDeviceEvent>("test", "dev-q");
            // A session must register before an event is queued to receive it as it arrives.
            queue.Register("dev-q", "s1");
            queue.EnQueueEvents("dev-q", new CGenericMediaDeviceEvent(EGenericVoiceEvent.PlaybackCompleted, "a.wav"));

            Assert.Equal(1, queue.Count("dev-q", "s1"));
            queue.Register("dev-q", "s2");
            // s2 registers after the event, yet gets it replayed from the recent events.
            Assert.Equal("a.wav", queue.DeQueueEvents("dev-q", "s2")._fileName);

            // Past the one-second replay window a new session gets nothing, while s1 still holds
            // its own copy.
            Thread.Sleep(1300);
            queue.Register("dev-q", "s3");
            Assert.Equal(0, queue.Count("dev-q", "s3"));
            Assert.Equal(1, queue.Count("dev-q", "s1"));
        }

        [Fact]
        public void EventQueueSkipsUnregisteredSessionsKeepsEventsOfUnwatchedDevicesForASecondAndClears()
        {
            var queue = new EventQueue<CGenericMediaDeviceEvent>("test", "dev-u");
            queue.Register("dev-u", "s1");
            queue.Register("dev-u", "s2");
            // An unregistered session gets no further events.
            queue.Unregister("dev-u", "s2");
            queue.EnQueueEvents("dev-u", new CGenericMediaDeviceEvent(EGenericVoiceEvent.PlaybackCompleted, "a.wav"));
            queue.EnQueueEvents("dev-u", new CGenericMediaDeviceEvent(EGenericVoiceEvent.PlaybackCompleted, "b.wav"));
            Assert.Equal(0, queue.Count("dev-u", "s2"));
            // Events come out first in first out: a.wav first, then b.wav remains.
            Assert.Equal("a.wav", queue.DeQueueEvents("dev-u", "s1")._fileName);
            Assert.Equal(1, queue.Count("dev-u", "s1"));
            // false skips the replay, so s3 starts empty even though recent events exist.
            queue.Register("dev-u", "s3", false);
            Assert.Equal(0, queue.Count("dev-u", "s3"));

            // No session watches this device (as after a Clear): the event waits in the replay queue for a second.
            queue.EnQueueEvents("dev-other", new CGenericMediaDeviceEvent(EGenericVoiceEvent.PlaybackCompleted, "c.wav"));
            queue.Register("dev-other", "s4");
            Assert.Equal("c.wav", queue.DeQueueEvents("dev-other", "s4")._fileName);
            Thread.Sleep(1300);
            queue.Register("dev-other", "s5");
            Assert.Equal(0, queue.Count("dev-other", "s5"));

            // Clear empties every session's queue; dequeuing from an empty queue gives null.
            queue.Clear();
            Assert.Equal(0, queue.Count("dev-u", "s1"));
            Assert.Null(queue.DeQueueEvents("dev-u", "s1"));
        }

        // ---------------------------------------------------------------- double delivery

        private static CGenericCCo Cco(ECCoState state, EConnectionState connectionState, string callLogId)
        {
            // One connection per CCo, on one device, with the given state and call-log id.
            var connection = new CGenericConnection(Domain, "", "conn-21")
            {
                m_callLogId = callLogId,
                m_deviceNumber = "7301",
                m_currentState = connectionState
            };
            return new CGenericCCo { m_ccoState = state, m_Connections = new[] { connection } };
        }

        [Fact]
        public void ConnectedCallIsAuthorizedOnceInThreeSeconds()
        {
            var list = new DoubleDeliveredEvtsList();
            // A finished, established call with a log id passes once; the same log id is refused
            // within three seconds, even in another state, while another log id passes.
            Assert.True(list.Authorized(new[] { Cco(ECCoState.CCS_DONE, EConnectionState.Established, "log-21") }));
            Assert.False(list.Authorized(new[] { Cco(ECCoState.Active, EConnectionState.Established, "log-21") }));
            Assert.True(list.Authorized(new[] { Cco(ECCoState.Active, EConnectionState.Established, "log-21b") }));
            Thread.Sleep(3300);
            // After 3.3 s the same log id passes again; an empty CCo array is refused.
            Assert.True(list.Authorized(new[] { Cco(ECCoState.CCS_DONE, EConnectionState.Established, "log-21") }));
            Assert.False(list.Authorized(new CGenericCCo[0]));
        }

        [Fact]
        public void ConnectedCallAuthorizedFromTwoThreadsAtOnceIsDeliveredOnce()
        {
            var list = new DoubleDeliveredEvtsList();
            for (int i = 0; i < 500; i++)
            {
                // The barrier makes both threads call Authorized at the same moment with the same
                // log id; exactly one may pass, in each of 500 rounds.
                var start = new Barrier(2);
                int delivered = 0;
                ThreadStart authorize = () =>
                {
                    // The lambda captures the loop variable i; both calls finish at Join before i
                    // changes, so both threads see the same log id.
                    CGenericCCo cco = Cco(ECCoState.CCS_DONE, EConnectionState.Established, "log-twice-" + i);
                    start.SignalAndWait();
                    if (list.Authorized(cco)) Interlocked.Increment(ref delivered);
                };
                var other = new Thread(authorize);
                other.Start();
                authorize();
                other.Join();
                Assert.Equal(1, delivered);
            }
        }

        [Theory]
        [InlineData(ECCoState.Delivering, EConnectionState.Ringing, "log-r", true)]
        [InlineData(ECCoState.Delivering, EConnectionState.Established, "log-d", false)]
        [InlineData(ECCoState.CCS_DONE, EConnectionState.Established, "", false)]
        public void DoubleDeliveryPassesUnconnectedCallsAlwaysAndRefusesUnfinishedOrUnloggedConnectedOnes(
            ECCoState state, EConnectionState connectionState, string callLogId, bool authorized)
        {
            var list = new DoubleDeliveredEvtsList();
            // Checked twice: a ringing call passes both times, while an unfinished established
            // call or one without a log id is refused both times.
            Assert.Equal(authorized, list.Authorized(Cco(state, connectionState, callLogId)));
            Assert.Equal(authorized, list.Authorized(Cco(state, connectionState, callLogId)));
        }

        // ---------------------------------------------------------------- one at a time

        [Fact]
        public void NamedOperationRunsOnceUntilItsTimeoutFreesIt()
        {
            // The gate is static, so a unique name keeps this test apart from any other use.
            string name = "operation-" + Guid.NewGuid();
            Assert.True(CJustOneThingAtTheMoment.Start(name, 300));
            // Held for 300 ms: a second start with the same name is refused, while another name
            // starts freely.
            Assert.False(CJustOneThingAtTheMoment.Start(name, 300));
            Assert.True(CJustOneThingAtTheMoment.Start(name + "-other", 300));
            Thread.Sleep(700);
            // After 700 ms, past the 300 ms timeout, the name can start again.
            Assert.True(CJustOneThingAtTheMoment.Start(name, 300));
        }
    }
}
