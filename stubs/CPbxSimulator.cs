/*
 * STAND-IN for the PBX / CTI server, which is not part of this product: a small call simulator.
 * Each registered device has at most one call (CCo), whose legs are the connections to far ends;
 * commands change them at once and every change is reported to the device's room as a
 * CGenericEvent with the CCo, on one worker thread, in order. The far end answers a dialled call
 * after AnswerDelay ms, unless its number is set not to answer (then the network gives up after
 * NoAnswerTimeout ms). The console plays the network: call, hangup, dtmf, noanswer, and inband
 * (digits the device's media server hears on the call).
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Context;
using TWS_Logger;

namespace Telvirex.TWS.MediaService
{
    public class CPbxSimulator
    {
        #region Members

        private readonly object _lock = new object();
        private readonly Dictionary<string, CDevice> _devices = new Dictionary<string, CDevice>();
        private readonly Dictionary<string, IGenericMediaDeviceInterface> _rooms = new Dictionary<string, IGenericMediaDeviceInterface>();
        private readonly Dictionary<string, CMediaServer> _mediaServers = new Dictionary<string, CMediaServer>();
        private readonly Dictionary<string, CGenericCCo> _calls = new Dictionary<string, CGenericCCo>();
        private readonly HashSet<string> _noAnswer = new HashSet<string>();
        private readonly BlockingCollection<Action> _events = new BlockingCollection<Action>();
        // one count for all simulators, as a switch never gives a call id or call-log id twice
        private static int _lastId;

        #endregion

        #region Constructors

        public CPbxSimulator()
        {
            Thread worker = new Thread(DeliverEvents);
            worker.IsBackground = true;
            worker.Name = "PBX";
            worker.Start();
        }

        #endregion

        #region Properties

        /// <summary>
        /// How long a dialled far end rings before it answers, in ms.
        /// </summary>
        public int AnswerDelay { get; set; } = 300;

        /// <summary>
        /// How long a far end that does not answer rings before the network releases the call, in ms.
        /// </summary>
        public int NoAnswerTimeout { get; set; } = 30000;

        #endregion

        #region Methods

        /// <summary>
        /// The call control of one device, for its room.
        /// </summary>
        public IGenericMonitor GetMonitor(string deviceNumber)
        {
            return new CPbxMonitor(this, deviceNumber);
        }

        /// <summary>
        /// The room that the device's events go to (a CMediaRoom, whose media server hears in-band digits).
        /// </summary>
        public void Register(CDevice device, IGenericMediaDeviceInterface room)
        {
            lock (_lock)
            {
                _devices[device.Number] = device;
                _rooms[device.Number] = room;
                _mediaServers[device.Number] = ((CMediaRoom)room)._mediaControl as CMediaServer;
            }
        }

        /// <summary>
        /// Calls to this number (in the caller's form of the device's dialing plan) ring unanswered.
        /// </summary>
        public void SetNoAnswer(string number)
        {
            lock (_lock)
            {
                _noAnswer.Add(number);
            }
        }

        /// <summary>
        /// One console line of the person who plays the network; answers a short text to print.
        /// </summary>
        public string Command(string line)
        {
            string[] words = (line ?? string.Empty).Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length > 0 ? words[0].ToLowerInvariant() : string.Empty;
            lock (_lock)
            {
                if (command == "call" && (words.Length == 3 || words.Length == 4))
                {
                    return IncomingCall(words[1], words[2], words.Length == 4 ? words[3] : null);
                }
                if ((command == "hangup" && words.Length == 2 || (command == "dtmf" || command == "inband") && words.Length == 3) && !_calls.ContainsKey(words[1]))
                {
                    return "no call on " + words[1];
                }
                if (command == "hangup" && words.Length == 2)
                {
                    Drop(words[1], _calls[words[1]], CGenericCCo.GetActiveConnection(_calls[words[1]]), true);
                    return words[1] + ": far end hung up";
                }
                if (command == "dtmf" && words.Length == 3)
                {
                    foreach (char digit in words[2])
                    {
                        Send(words[1], new CGenericDTMFEvent(digit.ToString()));
                    }
                    return words[1] + ": digits " + words[2];
                }
                if (command == "inband" && words.Length == 3)
                {
                    _mediaServers[words[1]].SendDigits(words[2]);
                    return words[1] + ": digits in band " + words[2];
                }
            }
            if (command == "noanswer" && words.Length == 2)
            {
                SetNoAnswer(words[1]);
                return words[1] + " will not answer";
            }
            return command.Length == 0 ? string.Empty : "commands: call <from> <device> [<forwarded by>], hangup <device>, dtmf <device> <digits>, inband <device> <digits>, noanswer <number>";
        }

        private string IncomingCall(string from, string device, string forwardedBy)
        {
            if (!_rooms.ContainsKey(device))
            {
                return "unknown device " + device;
            }
            if (_calls.ContainsKey(device))
            {
                return device + " is busy";
            }
            CGenericCCo cco = NewCall(device, ECCoState.Delivering, ECCoType.CCOTYPE_INBOUND);
            string number = CContext.Controllers.DialingPlan.NormalizeNumberFromCallerToPbx(_devices[device].DomainGuid, from);
            CGenericConnection conn = AddLeg(cco, device, number, EConnectionDirection.Incoming, EMediaType.Audio);
            conn.genericForwardedUser = forwardedBy == null ? null : new CContact(string.Empty, CContext.Controllers.DialingPlan.NormalizeNumberFromCallerToPbx(_devices[device].DomainGuid, forwardedBy));
            Send(device, cco);
            return "call " + conn.m_connectionId + " from " + from + " to " + device;
        }

        /// <summary>
        /// A dialled call: a new Originating call, or with an established call a consultation (that
        /// leg goes on hold, the new one is added to the call). The far end rings, then answers.
        /// </summary>
        internal int Dial(string device, string to, EMediaType type)
        {
            lock (_lock)
            {
                // the switch dials the number behind a feature code such as the bypass-forward code
                string number = (to ?? string.Empty).TrimStart('*', '#');
                if (!_rooms.ContainsKey(device) || number.Length == 0)
                {
                    return Result(device, "Dial " + to, (int)EError.RET_CODE_OBJECT_NOT_FOUND);
                }
                CGenericCCo cco;
                if (_calls.TryGetValue(device, out cco))
                {
                    CGenericConnection first = cco.m_Connections[0];
                    if (cco.m_Connections.Length > 1 || first.m_currentState != EConnectionState.Established)
                    {
                        return Result(device, "Dial " + to, (int)EError.RET_CODE_ALCATEL_TR_DEVICE_CALL_NOT_IDLE);
                    }
                    first.m_currentState = EConnectionState.CTI_CONNECTION_STATE_HELD;
                }
                else
                {
                    cco = NewCall(device, ECCoState.Originating, ECCoType.None);
                }
                CGenericConnection conn = AddLeg(cco, device, number, EConnectionDirection.Origination, type);
                Send(device, cco);
                bool answers = !_noAnswer.Contains(CContext.Controllers.DialingPlan.NormalizeNumberFromPbxToCaller(_devices[device].DomainGuid, number));
                string connectionId = conn.m_connectionId;
                Task.Delay(answers ? AnswerDelay : NoAnswerTimeout).ContinueWith(t => FarEndRings(device, connectionId, answers));
                return Result(device, "Dial " + to, 0);
            }
        }

        private void FarEndRings(string device, string connectionId, bool answers)
        {
            lock (_lock)
            {
                CGenericCCo cco;
                CGenericConnection conn = Find(device, connectionId, out cco);
                if (conn == null || conn.m_currentState != EConnectionState.Ringing)
                {
                    return;
                }
                if (answers)
                {
                    // a new call's answer is reported first on the Originating call, then Active
                    if (cco.m_ccoState == ECCoState.Originating)
                    {
                        conn.m_currentState = EConnectionState.Established;
                        Send(device, cco);
                    }
                    Move(device, connectionId, null, EConnectionState.Established);
                }
                else
                {
                    Drop(device, cco, conn, true);
                }
            }
        }

        /// <summary>
        /// Moves a leg from one state (any when null) to another; the call is then Active.
        /// </summary>
        internal int Move(string device, string connectionId, EConnectionState? from, EConnectionState to)
        {
            lock (_lock)
            {
                CGenericCCo cco;
                CGenericConnection conn = Find(device, connectionId, out cco);
                if (conn == null)
                {
                    return Result(device, to + " " + connectionId, (int)EError.CONNECTION_NOT_EXIST);
                }
                if (from != null && conn.m_currentState != from)
                {
                    return Result(device, to + " " + connectionId, (int)EError.RET_CODE_OPERATION_FORBIDDEN);
                }
                conn.m_currentState = to;
                cco.m_ccoState = ECCoState.Active;
                cco.m_lastActiveConnexionId = connectionId;
                Send(device, cco);
                return Result(device, to + " " + connectionId, 0);
            }
        }

        /// <summary>
        /// Accepting an offered call changes nothing until it is answered; rejecting it frees it.
        /// </summary>
        internal int Offered(string device, string connectionId, bool accept)
        {
            lock (_lock)
            {
                CGenericCCo cco;
                CGenericConnection conn = Find(device, connectionId, out cco);
                if (conn == null || conn.m_currentState != EConnectionState.Ringing)
                {
                    return Result(device, (accept ? "Accept " : "Reject ") + connectionId, (int)EError.CONNECTION_NOT_EXIST);
                }
                if (!accept)
                {
                    Free(device);
                }
                return Result(device, (accept ? "Accept " : "Reject ") + connectionId, 0);
            }
        }

        /// <summary>
        /// The device's side clears one leg.
        /// </summary>
        internal int Clear(string device, string connectionId)
        {
            lock (_lock)
            {
                CGenericCCo cco;
                CGenericConnection conn = Find(device, connectionId, out cco);
                if (conn == null)
                {
                    return Result(device, "Clear " + connectionId, (int)EError.CONNECTION_NOT_EXIST);
                }
                Drop(device, cco, conn, false);
                return Result(device, "Clear " + connectionId, 0);
            }
        }

        /// <summary>
        /// The device leaves its call (transfer, divert, reset), given one of its legs or none.
        /// </summary>
        internal int Leave(string device, string connectionId, string what)
        {
            lock (_lock)
            {
                CGenericCCo cco;
                if (connectionId != null ? Find(device, connectionId, out cco) == null : !_calls.ContainsKey(device))
                {
                    return Result(device, what, (int)EError.CONNECTION_NOT_EXIST);
                }
                Free(device);
                return Result(device, what, 0);
            }
        }

        internal int Conference(string device)
        {
            lock (_lock)
            {
                CGenericCCo cco;
                if (!_calls.TryGetValue(device, out cco) || cco.m_Connections.Length < 2)
                {
                    return Result(device, "Conference", (int)EError.RET_CODE_OPERATION_FORBIDDEN);
                }
                foreach (CGenericConnection conn in cco.m_Connections)
                {
                    conn.m_currentState = EConnectionState.Established;
                }
                cco.m_ccoState = ECCoState.Active;
                Send(device, cco);
                return Result(device, "Conference", 0);
            }
        }

        internal CGenericConnection HeldConnection(string device)
        {
            lock (_lock)
            {
                CGenericCCo cco;
                return _calls.TryGetValue(device, out cco) ? cco.m_Connections.FirstOrDefault(c => c.m_currentState == EConnectionState.CTI_CONNECTION_STATE_HELD) : null;
            }
        }

        /// <summary>
        /// The device is gone: its call and room are dropped without events.
        /// </summary>
        internal int Unregister(string device)
        {
            lock (_lock)
            {
                _calls.Remove(device);
                _rooms.Remove(device);
                return Result(device, "Shutdown", 0);
            }
        }

        private CGenericCCo NewCall(string device, ECCoState state, ECCoType type)
        {
            CGenericCCo cco = new CGenericCCo();
            cco.m_Id = Guid.NewGuid().ToString();
            cco.m_ccoId = "CCO" + Interlocked.Increment(ref _lastId);
            cco.m_ccoState = state;
            cco.m_ccoType = type;
            cco.m_Connections = new CGenericConnection[0];
            _calls[device] = cco;
            return cco;
        }

        /// <summary>
        /// A ringing leg to or from a far end, known in the contacts or not.
        /// </summary>
        private CGenericConnection AddLeg(CGenericCCo cco, string device, string number, EConnectionDirection direction, EMediaType type)
        {
            CDevice dev = _devices[device];
            CContact known = CContext.Controllers.Contacts.GetByPhoneNumber(CContext.Controllers.DialingPlan.NormalizeNumberFromPbxToCaller(dev.DomainGuid, number), dev.DomainGuid).FirstOrDefault();
            int id = Interlocked.Increment(ref _lastId);
            CGenericConnection conn = new CGenericConnection(dev.DomainGuid, dev.Guid, "C" + id);
            conn.m_callLogId = "LOG" + id;
            conn.m_deviceNumber = device;
            conn.m_connectionDirection = direction;
            conn.m_mediaType = type;
            conn.m_currentState = EConnectionState.Ringing;
            conn.m_Users = new CGenericUser[] { new CContact(known == null ? string.Empty : known.Guid, number) };
            cco.m_Connections = cco.m_Connections.Concat(new CGenericConnection[] { conn }).ToArray();
            cco.m_lastActiveConnexionId = conn.m_connectionId;
            return conn;
        }

        /// <summary>
        /// A leg ends: the call is reported with it Disconnected (unless the call was still
        /// offered), then the call is Free when it was the last leg, else Active without it. A leg
        /// the device clears beside others is reported free (Idle) instead, as the switch does.
        /// </summary>
        private void Drop(string device, CGenericCCo cco, CGenericConnection conn, bool byFarEnd)
        {
            conn.m_currentState = byFarEnd || cco.m_Connections.Length == 1 ? EConnectionState.Disconnected : EConnectionState.Idle;
            if (byFarEnd)
            {
                conn.m_currentReason = EStateReason.eDisconnected;
            }
            if (cco.m_ccoState != ECCoState.Delivering)
            {
                Send(device, cco);
            }
            if (cco.m_Connections.Length == 1)
            {
                Free(device);
                return;
            }
            cco.m_Connections = cco.m_Connections.Where(c => c != conn).ToArray();
            cco.m_ccoState = ECCoState.Active;
            cco.m_lastActiveConnexionId = cco.m_Connections[0].m_connectionId;
            Send(device, cco);
        }

        private void Free(string device)
        {
            CGenericCCo cco = _calls[device];
            _calls.Remove(device);
            cco.m_ccoState = ECCoState.Free;
            foreach (CGenericConnection conn in cco.m_Connections)
            {
                conn.m_currentState = EConnectionState.Idle;
            }
            Send(device, cco);
        }

        private CGenericConnection Find(string device, string connectionId, out CGenericCCo cco)
        {
            return _calls.TryGetValue(device, out cco) ? cco.m_Connections.FirstOrDefault(c => c.m_connectionId == connectionId) : null;
        }

        /// <summary>
        /// Queues the event for the device's room: a copy of the call as it is now, or digits.
        /// </summary>
        private void Send(string device, object payload)
        {
            IGenericMediaDeviceInterface room = _rooms[device];
            CGenericCCo cco = payload as CGenericCCo;
            if (cco != null)
            {
                payload = new CGenericCCo[] { CTools.CopyObject<CGenericCCo, CGenericCCo>(cco) };
                ClTrace.WriteLine("PBX -> {0}: {1} {2}{3}", device, cco.m_ccoId, cco.m_ccoState,
                    string.Concat(cco.m_Connections.Select(c => " [" + c.m_connectionId + " " + c.m_connectionDirection + " " + c.m_currentState + " " + c.m_Users[0].m_publicUserNumber + "]")));
            }
            CGenericEvent evt = new CGenericEvent(string.Empty, string.Empty, string.Empty, payload);
            _events.Add(() => room.OnDeviceEvent(evt));
        }

        private void DeliverEvents()
        {
            foreach (Action deliver in _events.GetConsumingEnumerable())
            {
                try
                {
                    deliver();
                }
                catch (Exception ex)
                {
                    CLogger.Error(ex);
                }
            }
        }

        private static int Result(string device, string what, int result)
        {
            ClTrace.WriteLine("PBX {0}: {1} = {2}", device, what, result);
            return result;
        }

        #endregion
    }
}
