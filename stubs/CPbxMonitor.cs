/*
 * STAND-IN for the PBX / CTI server's call control of one device: the view of the shared
 * CPbxSimulator that a room is given, bound to its device number.
 */
using Telvirex.TWS.GenericClass;
using TWS_Constants;

namespace Telvirex.TWS.MediaService
{
    public class CPbxMonitor : IGenericMonitor
    {
        #region Members

        private readonly CPbxSimulator _pbx;
        private readonly string _device;

        #endregion

        #region Constructors

        public CPbxMonitor(CPbxSimulator pbx, string device)
        {
            _pbx = pbx;
            _device = device;
        }

        #endregion

        #region Methods

        public int MakeCallWithID(string device, string to, string sessionRoomId)
        {
            return _pbx.Dial(device, to, EMediaType.Audio);
        }

        public int MakeCall2WithIDForConference(string device, string to, string sessionRoomId)
        {
            return _pbx.Dial(device, to, EMediaType.Audio);
        }

        public int MakeCallVideo(string device, string to, EMediaType type, string ipAddress, string sessionRoomId)
        {
            return _pbx.Dial(device, to, type);
        }

        public int AnswerCall(string connectionId, string device)
        {
            return _pbx.Move(device, connectionId, EConnectionState.Ringing, EConnectionState.Established);
        }

        public int AcceptOfferingCall(string connectionId, string device)
        {
            return _pbx.Offered(device, connectionId, true);
        }

        public int RejectOfferingCall(string connectionId, string device)
        {
            return _pbx.Offered(device, connectionId, false);
        }

        public int ClearConnection(string connectionId, string device)
        {
            return _pbx.Clear(device, connectionId);
        }

        public int HoldCall(string connectionId, string device)
        {
            return _pbx.Move(device, connectionId, EConnectionState.Established, EConnectionState.CTI_CONNECTION_STATE_HELD);
        }

        public int RetrieveCall(string connectionId, string device)
        {
            return _pbx.Move(device, connectionId, EConnectionState.CTI_CONNECTION_STATE_HELD, EConnectionState.Established);
        }

        public int RetrieveCallHeld(string device)
        {
            CGenericConnection held = _pbx.HeldConnection(device);
            return held == null ? (int)EError.CONNECTION_NOT_EXIST : RetrieveCall(held.m_connectionId, device);
        }

        public int ReconnectCall(string connectionId, string device)
        {
            return RetrieveCall(connectionId, device);
        }

        public int DivertCall(string connectionId, string device, string to)
        {
            return _pbx.Leave(device, connectionId, "Divert " + connectionId + " to " + to);
        }

        public int IntrudeConnection(string connectionId, string device)
        {
            return _pbx.Move(device, connectionId, null, EConnectionState.Established);
        }

        public int ConferenceCallActive(string device)
        {
            return _pbx.Conference(device);
        }

        public int TransferCall(string connectionId, string device, string heldConnectionId, string heldDevice)
        {
            int result = _pbx.Leave(heldDevice, heldConnectionId, "Transfer " + heldConnectionId + " to " + connectionId);
            return result != 0 || heldDevice == device ? result : _pbx.Leave(device, connectionId, "Transfer " + connectionId);
        }

        public int TransferCallActive(string to)
        {
            return _pbx.Leave(_device, null, "Transfer to " + to);
        }

        public int SingleStepTransferActive(string device, string to)
        {
            return _pbx.Leave(device, null, "Single step transfer to " + to);
        }

        public int ResetSIPMonitor(string device)
        {
            _pbx.Leave(device, null, "Reset");
            return 0;
        }

        public int Shutdown()
        {
            return _pbx.Unregister(_device);
        }

        #endregion
    }
}
