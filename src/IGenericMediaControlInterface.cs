/*
 * Media control of the media server: play, record, digits, mute, video and conferences on a
 * connection (its m_connectionId) or a conference. Every command answers 0 when the server took
 * it and a negative code when it refused; what then happens comes back as media device events.
 */
namespace Telvirex.TWS.GenericClass
{
    public interface IGenericMediaControlInterface
    {
        int PlayMedia(string connectionId, string fileName, int mediaFileType, bool stopByRecvDTMF);

        int StopCurrentPlay(string connectionId);

        int Record(string connectionId, string fileName, int mediaFileType);

        int StopCurrentRecord(string connectionId);

        int WaitForDTMFAsync(int term);

        int StopGetDigits(string connectionId);

        int MuteMicrophone(string conferenceId, bool mute);

        int MuteSpeaker(string conferenceId, bool mute);

        int MuteChannelReceiver(string connectionId, bool mute);

        int AddVideoOnCall(string connectionId);

        int StopVideoOnCall(string connectionId);

        int JoinConferenceCall(string conferenceId, string connectionId);

        int DropConference(string conferenceId);
    }
}
