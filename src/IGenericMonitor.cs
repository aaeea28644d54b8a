/*
 * Call control of the switch for the media devices: every command answers 0 when the switch took
 * it and a negative code when it refused; what then happens comes back as device events.
 * connectionId is a connection's m_connectionId, device a device number.
 */
using TWS_Constants;

namespace Telvirex.TWS.GenericClass
{
    public interface IGenericMonitor
    {
        int MakeCallWithID(string device, string to, string sessionRoomId);

        int MakeCall2WithIDForConference(string device, string to, string sessionRoomId);

        int MakeCallVideo(string device, string to, EMediaType type, string ipAddress, string sessionRoomId);

        int AnswerCall(string connectionId, string device);

        int AcceptOfferingCall(string connectionId, string device);

        int RejectOfferingCall(string connectionId, string device);

        int ClearConnection(string connectionId, string device);

        int HoldCall(string connectionId, string device);

        int RetrieveCall(string connectionId, string device);

        int RetrieveCallHeld(string device);

        int ReconnectCall(string connectionId, string device);

        int DivertCall(string connectionId, string device, string to);

        int IntrudeConnection(string connectionId, string device);

        int ConferenceCallActive(string device);

        int TransferCall(string connectionId, string device, string heldConnectionId, string heldDevice);

        int TransferCallActive(string to);

        int SingleStepTransferActive(string device, string to);

        int ResetSIPMonitor(string device);

        int Shutdown();
    }
}
