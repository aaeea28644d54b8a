/*
 * Drives CMediaRoom call control from both ends and checks the result. Each test builds a
 * CTestRooms and takes rooms by device number, with Booked for a room that has a session and Room
 * for one without. Calls are offered or ended with text commands to rooms.Pbx ("call <from> <to>
 * [<forwardedBy>]", "hangup <device>") or placed with the room's own methods. Asynchronous state
 * is polled with WaitUntil. Spy swaps a room's _genericMonitor for a RealProxy that records each
 * monitor call as "Method arg1 arg2 ..." and then forwards it, so tests can check the exact
 * command and number the room sent. Success is asserted as a return of 0, and failures against
 * EError and TWSErrorCode values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Threading.Tasks;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.MediaService;
using TWS_Constants;
using static TWS_Constants.EError;
using Xunit;

namespace MediaService.Tests
{
    /// <summary>
    /// The facts share process-wide state through CSessionDeviceIDCache.Instance and the static
    /// CMediaRoom.MediaDevicesList, which one fact replaces with an empty dictionary and nothing
    /// here restores; xUnit runs the facts of one class one after another, so that assignment is in
    /// place for whichever facts run after it.
    /// </summary>
    public class CallTests
    {
        [Fact]
        public void IncomingCallIsAcceptedQueuedAndForwardedToTheMonitoringApplication()
        {
            var rooms = new CTestRooms();
            CMediaRoom room = rooms.Booked("2001");
            List<string> pbx = Spy(room);
            // Registering user-1 as the monitoring user is what makes the room forward the offered
            // call to the application, which shows up as the "user user-1" text polled on the
            // console below.
            room.StartDeviceMonitorEvent("user-1");

            // Offers an incoming call from 0612345678 to device 2001; the room reacts on its own,
            // so everything after this is polled rather than read at once.
            rooms.Pbx.Command("call 0612345678 2001");

            // Both conditions are polled together because acceptance (AcceptOfferingCall reaching
            // the monitor) and the console line are produced asynchronously and in no fixed order.
            Assert.True(WaitUntil(() => Sent(pbx, "AcceptOfferingCall") && rooms.Console.ToString().Contains("user user-1")));
            Assert.Equal(ECCoState.Delivering, room.CCoState);
            Assert.Equal(EConnectionState.Ringing, room.ConnectionState);
            // the far end's number comes back in the caller's form of the dialing plan
            string line = rooms.Console.ToString();
            Assert.Contains("to user user-1", line);
            // The console line names the call by the m_ccoId of the room's current call object, so
            // the event refers to the same call the room holds.
            Assert.Contains("call " + room.GetCurrentCco().m_ccoId + " ", line);
            // The leading space matters: the dialed form 00612345678 would end in "00612345678]",
            // which does not contain " 0612345678]", so only the caller's form passes.
            Assert.Contains(" 0612345678]", line);
            // Reads back the event the room queued for a ringing connection; it must report
            // success and carry the call object still in Delivering, the state at the time the
            // call was offered.
            CGenericMediaDeviceEvent[] queued = room.waitForCallEventInternal(1, EConnectionState.Ringing, 500, "internal");
            Assert.True(queued[0]._success);
            Assert.Equal(ECCoState.Delivering, queued[0]._cco.m_ccoState);
        }

        [Fact]
        public async Task AnswerCallQueuedAndItsWaitsAnswerTheOfferedCall()
        {
            var rooms = new CTestRooms();
            CMediaRoom r1 = rooms.Booked("2001");
            rooms.Pbx.Command("call 0612345678 2001");
            Assert.True(WaitUntil(() => r1.CCoState == ECCoState.Delivering));
            // AnswerCallQueued returns 0 as soon as the answer is requested; Established arrives
            // later, hence the poll on the next line.
            Assert.Equal(0, r1.AnswerCallQueued());
            Assert.True(WaitUntil(() => r1.ConnectionState == EConnectionState.Established));

            CMediaRoom r2 = rooms.Booked("2002");
            rooms.Pbx.Command("call 1001 2002");
            Assert.True(WaitUntil(() => r2.CCoState == ECCoState.Delivering));
            // This variant waits itself, up to 4000 ms, for Established before returning 0.
            Assert.Equal(0, r2.AnswerCallQueuedAndWaitForEstablished(4000));
            Assert.True(WaitUntil(() => r2.ConnectionState == EConnectionState.Established));

            CMediaRoom r3 = rooms.Booked("2101");
            // AutoAnswerCallQueued blocks until a call arrives or 4000 ms pass, so it runs on its
            // own task, and the 200 ms pause gives that wait time to start before the call is
            // offered.
            Task<int> auto = Task.Run(() => r3.AutoAnswerCallQueued(4000));
            Thread.Sleep(200);
            rooms.Pbx.Command("call 0612345678 2101");
            Assert.Equal(0, await auto);
            Assert.True(WaitUntil(() => r3.ConnectionState == EConnectionState.Established));
        }

        [Fact]
        public void PlaceCallsReachTheFarEnd()
        {
            var rooms = new CTestRooms();
            CMediaRoom r1 = rooms.Booked("2001");
            // An external ten-digit number; the exact form the room dials is checked below for the
            // other rooms.
            Assert.Equal(0, r1.MakeCallWaitForEstablished("0612345678", 4000));
            Assert.True(WaitUntil(() => r1.ConnectionState == EConnectionState.Established));

            CMediaRoom r2 = rooms.Booked("2002");
            List<string> pbx2 = Spy(r2);
            Assert.Equal(0, r2.MakeCallWaitForDelivered("2301", 4000));
            // The internal number 2301 goes out with the ** code in front: "2301" becomes
            // "**2301".
            Assert.True(Sent(pbx2, "MakeCallWithID 2002 **2301"));

            CMediaRoom r3 = rooms.Booked("2101");
            List<string> pbx3 = Spy(r3);
            // The third argument true makes this an audio+video call: the room sends MakeCallVideo
            // with EMEDIATYPE_DATAAUDIO and marks IsAudioAndVideoCall.
            Assert.Equal(0, r3.MakeCallWaitForEstablished("1001", 4000, true, false));
            // The media type is appended through its ToString form, because MonitorSpy joins the
            // arguments as text.
            Assert.True(Sent(pbx3, "MakeCallVideo 2101 **1001 " + EMediaType.EMEDIATYPE_DATAAUDIO));
            Assert.True(r3.IsAudioAndVideoCall);

            CMediaRoom r4 = rooms.Booked("2401");
            List<string> pbx4 = Spy(r4);
            // The fourth argument true makes the room use MakeCall2WithIDForConference, and the
            // external number gets a leading 0: 0612345678 becomes 00612345678.
            Assert.Equal(0, r4.MakeCallWaitForEstablished("0612345678", 4000, false, true));
            Assert.True(Sent(pbx4, "MakeCall2WithIDForConference 2401 00612345678"));

            CMediaRoom r5 = rooms.Booked("2201");
            List<string> pbx5 = Spy(r5);
            // Notified succeeds once the far end is reached; the number is dialed as 00145678901,
            // with the same leading 0.
            Assert.Equal(0, r5.MakeCallWaitForNotified("0145678901", 4000));
            Assert.True(Sent(pbx5, "MakeCallWithID 2201 00145678901"));

            CMediaRoom r6 = rooms.Booked("2301");
            List<string> pbx6 = Spy(r6);
            Thread.Sleep(700); // one MakeCallNoWait at a time in the service (700 ms)
            Assert.Equal(0, r6.MakeCallNoWait("0612345678"));
            Assert.True(WaitUntil(() => r6.ConnectionState == EConnectionState.Established));
            Assert.True(Sent(pbx6, "MakeCallWithID 2301 00612345678"));

            // A second CTestRooms gives a fresh 2001 room separate from r1, whose call is still
            // up.
            CMediaRoom video = new CTestRooms().Booked("2001");
            List<string> pbx7 = Spy(video);
            // MakeCallVideo passes the number, media type and address to the monitor as given,
            // with no ** code or leading 0 added.
            Assert.Equal(0, video.MakeCallVideo("1001", EMediaType.Video, "10.0.0.1"));
            Assert.True(Sent(pbx7, "MakeCallVideo 2001 1001 " + EMediaType.Video + " 10.0.0.1"));
            Assert.True(WaitUntil(() => video.VideoCCoState == ECCoState.Active));
            // The video call is tracked through VideoCCoState, so the current audio call object
            // stays free.
            Assert.True(video.IsCurrentCCOFree);
        }

        [Fact]
        public void RejectAndClearEndTheCall()
        {
            var rooms = new CTestRooms();
            CMediaRoom r1 = rooms.Booked("2001");
            rooms.Pbx.Command("call 0612345678 2001");
            Assert.True(WaitUntil(() => r1.CCoState == ECCoState.Delivering));
            // The hangup reply on the next line shows the PBX holds no call on the device after
            // the rejection.
            Assert.Equal(0, r1.RejectOfferingCallActive());
            Assert.Equal("no call on 2001", rooms.Pbx.Command("hangup 2001"));

            CMediaRoom r2 = rooms.Booked("2002");
            rooms.Pbx.Command("call 1001 2002");
            Assert.True(WaitUntil(() => r2.CCoState == ECCoState.Delivering));
            // Rejects by the id of the single connection of the offered call instead of picking
            // the active one.
            Assert.Equal(0, r2.RejectOfferingCall(r2.GetCurrentCco().m_Connections[0].m_connectionId));
            Assert.Equal("no call on 2002", rooms.Pbx.Command("hangup 2002"));

            CMediaRoom r3 = rooms.Booked("2101");
            Assert.Equal(0, r3.MakeCallWaitForEstablished("0612345678", 4000));
            Assert.Equal(0, r3.ClearConnectionActive());
            Assert.Equal("no call on 2101", rooms.Pbx.Command("hangup 2101"));

            CMediaRoom r4 = rooms.Booked("2201");
            Assert.Equal(0, r4.MakeCallWaitForEstablished("0612345678", 4000));
            // Clears by explicit connection id, the counterpart of ClearConnectionActive above.
            Assert.Equal(0, r4.ClearConnection(r4.GetCurrentCco().m_Connections[0].m_connectionId));
            Assert.Equal("no call on 2201", rooms.Pbx.Command("hangup 2201"));

            CMediaRoom r5 = rooms.Booked("2301");
            Assert.Equal(0, r5.MakeCallVideo("1001", EMediaType.Video, ""));
            Assert.True(WaitUntil(() => r5.VideoCCoState == ECCoState.Active));
            // With true, the call cleared is the video call placed by MakeCallVideo.
            Assert.Equal(0, r5.ClearConnectionActive(true));
            Assert.Equal("no call on 2301", rooms.Pbx.Command("hangup 2301"));

            // audio+video: only the video stops, the audio leg stays
            CMediaRoom r6 = rooms.Booked("2401");
            List<string> pbx6 = Spy(r6);
            Assert.Equal(0, r6.MakeCallWaitForEstablished("0612345678", 4000, true));
            Assert.True(WaitUntil(() => r6.IsAudioAndVideoCall));
            Assert.Equal(0, r6.ClearConnectionActive(true));
            // Sent matches "ClearConnection" only exactly or followed by a space, so this proves
            // no ClearConnection at all reached the monitor.
            Assert.False(Sent(pbx6, "ClearConnection"));
            Assert.Equal(EConnectionState.Established, r6.ConnectionState);

            // The rooms free their call objects asynchronously after the PBX drops the calls, so
            // all five are polled together with a longer 8000 ms limit.
            Assert.True(WaitUntil(() => r1.IsCurrentCCOFree && r2.IsCurrentCCOFree && r3.IsCurrentCCOFree && r4.IsCurrentCCOFree
                && r5.VideoCCoState == ECCoState.CCO_STATE_NOT_USED, 8000));
        }

        [Fact]
        public void HoldRetrieveAndReconnectTheCall()
        {
            var rooms = new CTestRooms();
            CMediaRoom room = rooms.Booked("2001");
            Assert.Equal(0, room.MakeCallWaitForEstablished("0612345678", 4000));
            // The first leg's id is kept so the reconnects below can prove the same leg is the one
            // left.
            string first = room.GetCurrentCco().m_Connections[0].m_connectionId;

            // Hold and retrieve are tried once on the active or held connection and once by
            // explicit connection id; each step waits for the state before the next, since the PBX
            // refuses a retrieve on a call not yet held.
            Assert.Equal(0, room.HoldCallActive());
            Assert.True(WaitUntil(() => room.ConnectionState == EConnectionState.CTI_CONNECTION_STATE_HELD));
            Assert.Equal(0, room.RetrieveCallHeld());
            Assert.True(WaitUntil(() => room.ConnectionState == EConnectionState.Established));
            Assert.Equal(0, room.HoldCall(first));
            Assert.True(WaitUntil(() => room.ConnectionState == EConnectionState.CTI_CONNECTION_STATE_HELD));
            Assert.Equal(0, room.RetrieveCall(first));
            Assert.True(WaitUntil(() => room.ConnectionState == EConnectionState.Established));

            // each reconnect drops a consultation leg and takes the held first leg back
            Consult(room, "1001");
            Assert.Equal(0, room.ReconnectCallActive());
            Assert.True(WaitUntil(() => OnlyLeg(room, first)));
            Consult(room, "1001");
            Assert.Equal(0, room.ReconnectCall(first));
            Assert.True(WaitUntil(() => OnlyLeg(room, first)));
            Consult(room, "1001");
            Thread.Sleep(1100);
            Assert.Equal(0, room.ReconnectCallActiveAndWaitForEstablished(4000));
            Assert.True(WaitUntil(() => OnlyLeg(room, first)));
        }

        [Fact]
        public void ConsultTransferDivertAndConferenceTheCall()
        {
            var rooms = new CTestRooms();
            CMediaRoom r1 = rooms.Booked("2001");
            Assert.Equal(0, r1.MakeCallWaitForEstablished("0612345678", 4000));
            Thread.Sleep(1100);
            // Returns once the consulted party is delivered; the room then holds two connections
            // on its current call.
            Assert.Equal(0, r1.ConsultationCallActiveAndWaitForDelivered("1001", 4000));
            // the wait can return as soon as the event is queued, before the room makes its call current
            Assert.True(WaitUntil(() => r1.GetCurrentCco().CountConnections() == 2));
            Assert.True(WaitUntil(() => r1.ConnectionState == EConnectionState.Established));
            // Joins the held first leg and the consultation into one conference; every connection
            // must reach Established.
            Assert.Equal(0, r1.ConferenceCallActive());
            Assert.True(WaitUntil(() => r1.GetCurrentCco().m_Connections.All(c => c.m_currentState == EConnectionState.Established)));
            CGenericConnection[] legs = r1.GetCurrentCco().m_Connections;
            // Transfers between the two conference legs by their ids, each paired with the room's
            // own device 2001; afterwards the PBX reports no call left on 2001.
            Assert.Equal(0, r1.TransferCall(legs[1].m_connectionId, "2001", legs[0].m_connectionId, "2001"));
            Assert.Equal("no call on 2001", rooms.Pbx.Command("hangup 2001"));

            CMediaRoom r2 = rooms.Booked("2002");
            Assert.Equal(0, r2.MakeCallWaitForEstablished("0612345678", 4000));
            Thread.Sleep(1100);
            Assert.Equal(0, r2.ConsultationCallActiveAndWaitForEstablished("1001", 4000));
            Assert.True(WaitUntil(() => r2.ConnectionState == EConnectionState.Established));
            // Transfers the active call to the consulted number 1001, leaving the room with no
            // call.
            Assert.Equal(0, r2.TransferCallActive("1001"));
            Assert.Equal("no call on 2002", rooms.Pbx.Command("hangup 2002"));

            CMediaRoom r3 = rooms.Booked("2101");
            Assert.Equal(0, r3.MakeCallWaitForEstablished("0612345678", 4000));
            // ConsultationCallActive does not wait, so the second connection is polled before the
            // single-step transfer is tried.
            Assert.Equal(0, r3.ConsultationCallActive("0145678901"));
            Assert.True(WaitUntil(() => r3.GetCurrentCco().CountConnections() == 2));
            Assert.Equal(0, r3.SingleStepTransferActive("2002"));
            Assert.Equal("no call on 2101", rooms.Pbx.Command("hangup 2101"));

            CMediaRoom r4 = rooms.Booked("2201");
            rooms.Pbx.Command("call 0612345678 2201");
            Assert.True(WaitUntil(() => r4.CCoState == ECCoState.Delivering));
            // Diverts a call still ringing at the room to 2301 instead of answering it.
            Assert.Equal(0, r4.DivertCallQueued("2301"));
            Assert.Equal("no call on 2201", rooms.Pbx.Command("hangup 2201"));

            CMediaRoom r5 = rooms.Booked("2301");
            List<string> pbx5 = Spy(r5);
            Assert.Equal(0, r5.MakeCallWaitForEstablished("1001", 4000));
            string leg = r5.GetCurrentCco().m_Connections[0].m_connectionId;
            Assert.Equal(0, r5.DivertCallActive("0612345678"));
            // The DivertCall command carries the connection id, the room's device, and the
            // external number in dialed form.
            Assert.True(Sent(pbx5, "DivertCall " + leg + " 2301 00612345678"));
            Assert.Equal("no call on 2301", rooms.Pbx.Command("hangup 2301"));

            CMediaRoom r6 = rooms.Booked("2401");
            Assert.Equal(0, r6.MakeCallWaitForEstablished("1001", 4000));
            // DivertCall by explicit connection id to the internal device 2002.
            Assert.Equal(0, r6.DivertCall(r6.GetCurrentCco().m_Connections[0].m_connectionId, "2002"));
            Assert.Equal("no call on 2401", rooms.Pbx.Command("hangup 2401"));
        }

        [Fact]
        public void IntrudeAndListen()
        {
            var rooms = new CTestRooms();
            CMediaRoom r1 = rooms.Booked("2001");
            rooms.Pbx.Command("call 0612345678 2001");
            Assert.True(WaitUntil(() => r1.CCoState == ECCoState.Delivering));
            // Intruding on a call offered to the room brings that connection to Established.
            Assert.Equal(0, r1.IntrudeConnectionActive());
            Assert.True(WaitUntil(() => r1.ConnectionState == EConnectionState.Established));

            CMediaRoom r2 = rooms.Booked("2002");
            List<string> pbx2 = Spy(r2);
            rooms.Pbx.Command("call 1001 2002");
            Assert.True(WaitUntil(() => r2.CCoState == ECCoState.Delivering));
            Assert.Equal(0, r2.IntrudeConnectionActiveWaitForEstablished());
            Assert.True(WaitUntil(() => r2.ConnectionState == EConnectionState.Established));

            // listening is not offered: nothing reaches the PBX
            int sent = pbx2.Count;
            // The two variants refuse with different codes: RET_CODE_OPERATION_FORBIDDEN without
            // waiting, RET_CODE_UNEXPECTED for the waiting one.
            Assert.Equal((int)RET_CODE_OPERATION_FORBIDDEN, r2.ListenConnectionActive());
            Assert.Equal((int)RET_CODE_UNEXPECTED, r2.ListenConnectionActiveWaitForEstablished());
            Assert.Equal(sent, pbx2.Count);
        }

        [Fact]
        public void IncomingCallIsAcceptedOrRejectedByTheBookingTheFiltersAndTheApplication()
        {
            var rooms = new CTestRooms();
            // pool rule (TWS-MSR with USE1AUDIOCHANNELPOOL): a booked room takes any call, a free one none
            Assert.Equal("Accept", Offer(rooms, rooms.Booked("2001"), "0612345678"));
            // Room, unlike Booked, gives a room without a session, even though a user monitors it.
            CMediaRoom unbooked = rooms.Room("2002");
            unbooked.StartDeviceMonitorEvent("user-2002");
            Assert.Equal("Reject", Offer(rooms, unbooked, "0612345678"));
            // the AcceptFrom filter of the session
            CMediaRoom filtered = Session(rooms.Booked("2301"), "TWS-MSR");
            // Sets an accepted calling number of 0612345678 with no forwarding number, so a call
            // from 1001 does not match.
            Assert.Equal(0, filtered.AcceptCallFrom("0612345678", ""));
            Assert.Equal("Reject", Offer(rooms, filtered, "1001"));
            // TWS-MAL rule: a session of the service's own script (not for an external app) takes the call
            CMediaRoom mail = Session(rooms.Booked("2101"), "TWS-MAL");
            // Sets the TWS-MAL session's filter directly in the cache, with both numbers empty and
            // the last flag false.
            CSessionDeviceIDCache.Instance.AcceptCallFrom(CSessionDeviceIDCache.Instance.GetKeyWithSessionRoomId(mail.GetId()), "", "", false);
            Assert.Equal("Accept", Offer(rooms, mail, "1001"));
            // The accepted call records the session's application in _tmpApp.
            Assert.Equal("TWS-MAL", mail._tmpApp);
            // other applications: both numbers must match a filter that is set
            CMediaRoom php = Session(rooms.Booked("2401"), "TWS-PHP");
            Assert.Equal(0, php.AcceptCallFrom("0612345678", ""));
            Assert.Equal("Reject", Offer(rooms, php, "1001"));
            // the second number is the one that forwarded the call
            Assert.Equal(0, php.AcceptCallFrom("0612345678", "2999"));
            // With a forwarding number now set in the filter, the same caller is refused when the
            // call comes directly.
            Assert.Equal("Reject", Offer(rooms, php, "0612345678"));
            Assert.Equal("Accept", Offer(rooms, php, "0612345678", "2999"));

            var more = new CTestRooms();
            // ...and with no filter every call is taken, booked or not (after a 2 s pause when not)
            Assert.Equal("Accept", Offer(more, more.Room("2201"), "1001"));
            CMediaRoom filtered2 = Session(more.Booked("2001"), "TWS-MSR");
            Assert.Equal(0, filtered2.AcceptCallFrom("0612345678", ""));
            Assert.Equal("Accept", Offer(more, filtered2, "06.12.34.56.78"));
            CMediaRoom php2 = Session(more.Booked("2401"), "TWS-PHP");
            Assert.Equal(0, php2.AcceptCallFrom("0612345678", ""));
            Assert.Equal("Accept", Offer(more, php2, "0612345678"));

            // only a booked room with a monitoring user forwards the call to the application
            Assert.DoesNotContain("user-2002", rooms.Console.ToString());

            // a domain with no media device takes its calls by the same rules
            var bare = new CTestRooms();
            // Replaces the static list for the whole process; later tests see an empty dictionary
            // unless CTestRooms sets it again.
            CMediaRoom.MediaDevicesList = new Dictionary<string, List<string>>();
            Assert.Equal("Accept", Offer(bare, bare.Booked("2001"), "0612345678"));
        }

        [Fact]
        public void CallToAnotherMediaDeviceIsClearedAtOnce()
        {
            var rooms = new CTestRooms();
            CMediaRoom room = rooms.Booked("2002");
            List<string> pbx = Spy(room);
            // the stand-in reports the answer on the Originating call first, where the room decides
            room.MakeCallWaitForEstablished("2401", 4000);
            // The room itself clears a call whose far end is another media device (2401): a
            // ClearConnection is sent and the current call object is freed.
            Assert.True(WaitUntil(() => Sent(pbx, "ClearConnection") && room.IsCurrentCCOFree));
            Assert.Equal("no call on 2002", rooms.Pbx.Command("hangup 2002"));

            CMediaRoom other = rooms.Booked("2401");
            List<string> pbx2 = Spy(other);
            Assert.Equal(0, other.MakeCallWaitForEstablished("0612345678", 4000));
            // The same room calling an external number keeps the call, so the clearing applies
            // only to calls between media devices.
            Assert.False(Sent(pbx2, "ClearConnection"));
        }

        [Fact]
        public void DialingPlanAndBypassCodeShapeTheNumberSentToThePbx()
        {
            var rooms = new CTestRooms();
            CMediaRoom r1 = rooms.Booked("2001");
            List<string> pbx1 = Spy(r1);
            // The dots are dropped and a leading 0 added: "06.12.34.56.78" is dialed as
            // "00612345678".
            Assert.Equal(0, r1.MakeCallWaitForEstablished("06.12.34.56.78", 4000));
            Assert.True(Sent(pbx1, "MakeCallWithID 2001 00612345678"));
            // the number comes back in the caller's form
            Assert.Equal("0612345678", r1.GetCurrentCco().m_Connections[0].m_Users[0].m_publicUserNumber);
            // a consultation and a transfer get the plan but no bypass code
            Assert.Equal(0, r1.ConsultationCallActive("2301"));
            // The consultation to 2301 is sent plainly, without the ** code a direct call would
            // get.
            Assert.True(Sent(pbx1, "MakeCallWithID 2001 2301"));
            Assert.Equal(0, r1.SingleStepTransferActive("2401"));
            Assert.True(Sent(pbx1, "SingleStepTransferActive 2001 2401"));

            CMediaRoom r2 = rooms.Booked("2002");
            List<string> pbx2 = Spy(r2);
            // an empty number gets the bypass code too, and the switch refuses what is left of it
            Assert.Equal((int)RET_CODE_OBJECT_NOT_FOUND, r2.MakeCallWaitForEstablished("", 4000));
            Assert.True(Sent(pbx2, "MakeCallWithID 2002 **"));
            Thread.Sleep(700); // one MakeCallNoWait at a time in the service (700 ms)
            Assert.Equal(0, r2.MakeCallNoWait("2101"));
            Assert.True(Sent(pbx2, "MakeCallWithID 2002 **2101"));
        }

        [Fact]
        public void WaitsReportTimeoutAndFailureOfTheCall()
        {
            var rooms = new CTestRooms();
            // 0699999999 now rings and is never answered; the network gives up on it after 800 ms.
            rooms.Pbx.NoAnswerTimeout = 800;
            rooms.Pbx.SetNoAnswer("0699999999");
            // still ringing when the wait ends
            Assert.Equal((int)TWSErrorCode.E_TIMEOUT, rooms.Booked("2001").MakeCallWaitForEstablished("0699999999", 300));
            // the network gives up before the wait ends
            Assert.Equal((int)TWSErrorCode.A_C_DESTFAILURE, rooms.Booked("2002").MakeCallWaitForEstablished("0699999999", 3000));
            // no call comes
            Assert.Equal((int)RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_NOTFOUND, rooms.Booked("2201").AutoAnswerCallQueued(300));
            // the consulted far end does not answer
            CMediaRoom r5 = rooms.Booked("2301");
            Assert.Equal(0, r5.MakeCallWaitForEstablished("1001", 4000));
            Thread.Sleep(1100);
            // An unanswered consultation ends the 400 ms wait with
            // RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_NOTFOUND, not E_TIMEOUT.
            Assert.Equal((int)RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_NOTFOUND, r5.ConsultationCallActiveAndWaitForEstablished("0699999999", 400));

            // a far end that only rings is delivered and notified, however late its ringing comes
            for (int i = 0; i < 8; i++)
            {
                // Each of the eight runs uses its own CTestRooms and 2001 room; even runs wait for
                // Delivered and odd runs for Notified, four times each.
                var fresh = new CTestRooms();
                fresh.Pbx.SetNoAnswer("0699999999");
                CMediaRoom room = fresh.Booked("2001");
                Assert.Equal(0, i % 2 == 0 ? room.MakeCallWaitForDelivered("0699999999", 1000) : room.MakeCallWaitForNotified("0699999999", 1000));
            }
        }

        [Fact]
        public void CallMethodsGiveErrorCodesWithoutCallSessionOrMonitor()
        {
            var rooms = new CTestRooms();
            // booked, no call
            CMediaRoom idle = rooms.Booked("2001");
            // On a room with no call, each method fails with its own code; none of them returns 0.
            Assert.Equal((int)CONNECTION_NOT_EXIST, idle.AnswerCallQueued());
            Assert.Equal((int)RET_CODE_GENERIC_MONITOR_IS_NULL, idle.ClearConnectionActive());
            // The same method gives a different code with true, because it then looks for a video
            // call instead of the monitor's active call.
            Assert.Equal((int)RET_CODE_OBJECT_NOT_FOUND, idle.ClearConnectionActive(true));
            Assert.Equal((int)RET_CODE_ALCATEL_TR_DEVICE_CALL_NOT_IDLE, idle.ConsultationCallActive("1001"));
            Assert.Equal((int)RET_CODE_OPERATION_FORBIDDEN, idle.ConferenceCallActive());
            Assert.Equal((int)TWSErrorCode.E_FAIL, idle.RetrieveCallHeld());
            Assert.Equal((int)TWSErrorCode.E_FAIL, idle.ReconnectCallActive());
            // a wait that fails leaves no wait key behind for the next one
            Assert.Equal((int)RET_CODE_MEDIA_TR_MEDIADEVICE_CALL_NOTFOUND, idle.AutoAnswerCallQueued(300));
            // After each failed wait the key of the event it waited for is reset to "", so a later
            // wait does not pick up a stale key.
            Assert.Equal("", idle._currentWaitEventId);
            Assert.Equal((int)RET_CODE_ALCATEL_TR_DEVICE_CALL_NOT_IDLE, idle.ConsultationCallActiveAndWaitForDelivered("1001", 300));
            Assert.Equal("", idle._currentWaitEventId);
            Assert.Equal((int)RET_CODE_ALCATEL_TR_DEVICE_CALL_NOT_IDLE, idle.ConsultationCallActiveAndWaitForEstablished("1001", 300));
            Assert.Equal("", idle._currentWaitEventId);
            Assert.Equal((int)CONNECTION_NOT_EXIST, idle.IntrudeConnectionActiveWaitForEstablished());
            Assert.Equal("", idle._currentWaitEventId);
            Assert.Equal((int)RET_CODE_OBJECT_NOT_FOUND, idle.MakeCallWaitForDelivered("", 300));
            Assert.Equal("", idle._currentWaitEventId);
            Assert.Equal((int)RET_CODE_OBJECT_NOT_FOUND, idle.MakeCallWaitForNotified("", 300));
            Assert.Equal("", idle._currentWaitEventId);
            // a call in progress: the dial methods do not dial again
            CMediaRoom busy = rooms.Booked("2002");
            List<string> pbx = Spy(busy);
            Assert.Equal(0, busy.MakeCallWaitForEstablished("1001", 4000));
            // With a call already established, the two waiting dial methods return -5 and the
            // Delivered one RET_CODE_UNEXPECTED, and none of them dials.
            Assert.Equal(-5, busy.MakeCallWaitForEstablished("1001", 300));
            Assert.Equal("", busy._currentWaitEventId);
            Assert.Equal((int)RET_CODE_UNEXPECTED, busy.MakeCallWaitForDelivered("1001", 300));
            Assert.Equal(-5, busy.MakeCallWaitForNotified("1001", 300));
            Assert.Equal("", busy._currentWaitEventId);
            // Exactly one MakeCall command reached the monitor: the first, successful one.
            Assert.Equal(1, pbx.Count(c => c.StartsWith("MakeCall")));
            Assert.Equal((int)TWSErrorCode.E_RECONNECTERROR, busy.ReconnectCallActiveAndWaitForEstablished(300));
            Assert.Equal("", busy._currentWaitEventId);
            // no session id
            CMediaRoom noSession = rooms.Room("2101");
            // Without a session the room refuses to dial or auto-answer with -4, and
            // AnswerCallQueuedAndWaitForEstablished with EV_OutOfService.
            Assert.Equal(-4, noSession.MakeCallWaitForEstablished("1001", 300));
            Assert.Equal(-4, noSession.AutoAnswerCallQueued(300));
            Assert.Equal((int)EV_OutOfService, noSession.AnswerCallQueuedAndWaitForEstablished(300));
            // no monitor
            CMediaRoom none = rooms.Booked("2201");
            // With no monitor at all the methods return various codes, from EV_OutOfService and
            // RET_CODE_GENERIC_MONITOR_IS_NULL to E_NOTVALIDTYPE and -4.
            none._genericMonitor = null;
            Assert.Equal((int)EV_OutOfService, none.AnswerCallQueued());
            Assert.Equal((int)RET_CODE_GENERIC_MONITOR_IS_NULL, none.AcceptCallFrom("1001", ""));
            Assert.Equal((int)RET_CODE_GENERIC_MONITOR_IS_NULL, none.MakeCallWaitForDelivered("1001", 300));
            Assert.Equal(-4, none.MakeCallWaitForEstablished("1001", 300));
            Assert.Equal("", none._currentWaitEventId);
            Assert.Equal((int)RET_CODE_GENERIC_MONITOR_IS_NULL, none.MakeCallVideo("1001", EMediaType.Video, ""));
            Assert.Equal((int)RET_CODE_GENERIC_MONITOR_IS_NULL, none.IntrudeConnectionActiveWaitForEstablished());
            Assert.Equal((int)RET_CODE_GENERIC_MONITOR_IS_NULL, none.ListenConnectionActiveWaitForEstablished());
            Assert.Equal((int)TWSErrorCode.E_NOTVALIDTYPE, none.RetrieveCall("C1"));
            Assert.Equal((int)TWSErrorCode.E_NOTVALIDTYPE, none.ReconnectCallActive());
            Assert.Equal(-4, none.SingleStepTransferActive("1001"));
        }

        #region Helpers

        /// <summary>
        /// Checks the condition, then every 20 ms after it, until it holds (true) or the deadline
        /// has passed on a false check (false); with the default 5000 ms that is about 250 checks.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, int timeout = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// A consultation from the room's established call; returns when the new leg answered.
        /// </summary>
        private static void Consult(CMediaRoom room, string to)
        {
            // ConsultationCallActive does not wait, so the second connection and its Established
            // state are polled here.
            Assert.Equal(0, room.ConsultationCallActive(to));
            Assert.True(WaitUntil(() => room.GetCurrentCco().CountConnections() == 2 && room.ConnectionState == EConnectionState.Established));
        }

        /// <summary>
        /// A call from a number to the room; answers what the room asked the PBX: Accept or Reject.
        /// </summary>
        private static string Offer(CTestRooms rooms, CMediaRoom room, string from, string forwardedBy = "")
        {
            // A new Spy on each call wraps the current monitor again; its fresh list only sees
            // commands from now on, so an earlier Accept on the same room is not counted.
            List<string> pbx = Spy(room);
            // forwardedBy is appended even when empty, so the command may end in a space; a
            // non-empty value makes that number the forwarder of the call.
            rooms.Pbx.Command("call " + from + " " + room._deviceNumber + " " + forwardedBy);
            // 8000 ms covers the 2 s pause an unbooked room takes before deciding.
            Assert.True(WaitUntil(() => Sent(pbx, "AcceptOfferingCall") || Sent(pbx, "RejectOfferingCall"), 8000));
            // Checks again because either command could have ended the wait.
            return Sent(pbx, "AcceptOfferingCall") ? "Accept" : "Reject";
        }

        /// <summary>
        /// The room's session as the service records it in the session cache.
        /// </summary>
        private static CMediaRoom Session(CMediaRoom room, string app)
        {
            // Records a session under a fresh GUID key for the room's new id, its domain, the
            // given application name and its device number, the entry the acceptance rules read
            // through CSessionDeviceIDCache.
            CSessionDeviceIDCache.Instance.Add(Guid.NewGuid().ToString(), room.GetNewId(), room._domainGuid, app, room._deviceNumber);
            return room;
        }

        private static bool OnlyLeg(CMediaRoom room, string connectionId)
        {
            CGenericCCo cco = room.GetCurrentCco();
            // True only for a single connection that is the given leg and Established, so a
            // reconnect that left the consultation leg or a still-held leg fails.
            return cco.CountConnections() == 1 && cco.m_Connections[0].m_connectionId == connectionId
                && cco.m_Connections[0].m_currentState == EConnectionState.Established;
        }

        private static bool Sent(List<string> calls, string command)
        {
            // MonitorSpy adds to the same list under this lock from the room's threads, so reading
            // it unlocked could enumerate a list being changed.
            lock (calls)
            {
                // A prefix match needs the following space: "ClearConnection" matches
                // "ClearConnection C1" but not "ClearConnectionActive ...".
                return calls.Any(c => c == command || c.StartsWith(command + " "));
            }
        }

        /// <summary>
        /// Records the commands the room gives its PBX monitor ("Method arg1 arg2 ...").
        /// </summary>
        private static List<string> Spy(CMediaRoom room)
        {
            // The proxy wraps whatever monitor the room has now, which may already be a spy, so
            // repeated Spy calls chain and each list records every later call.
            var spy = new MonitorSpy(room._genericMonitor);
            // The transparent proxy implements IGenericMonitor because RealProxy was built for
            // that interface type, so the cast succeeds.
            room._genericMonitor = (IGenericMonitor)spy.GetTransparentProxy();
            return spy.Calls;
        }

        private sealed class MonitorSpy : RealProxy
        {
            /// <summary>
            /// Filled in call order; Sent reads it under the same lock.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            private readonly IGenericMonitor _inner;

            public MonitorSpy(IGenericMonitor inner) : base(typeof(IGenericMonitor))
            {
                _inner = inner;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                lock (Calls)
                {
                    // Each argument is turned into text by string.Join, so enums appear by name
                    // and a null argument as an empty string.
                    Calls.Add(call.MethodName + " " + string.Join(" ", call.InArgs));
                }
                // Forwards to the wrapped monitor by reflection; an exception it throws arrives
                // wrapped in TargetInvocationException.
                object ret = call.MethodBase.Invoke(_inner, call.InArgs);
                // Returns the monitor's result with no out arguments, so only the return value
                // gets back to the room.
                return new ReturnMessage(ret, null, 0, call.LogicalCallContext, call);
            }
        }

        #endregion
    }
}
