/*
 * What a script offers the media room that starts it: its version, the call-end handler the room
 * calls through OnMediaEventDelegate, and the entry point that runs the script on the room.
 */
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.MediaService;

namespace TWS_Interfaces
{
    public interface ICScript
    {
        string getVersion();

        /// <summary>
        /// Called by the room when the call ends, is transferred away or is freed.
        /// </summary>
        void onMediaDeviceEvent(CGenericCCo cco);

        /// <summary>
        /// Runs the script on the room's thread; parameters are a "Key=Value;..." list.
        /// </summary>
        void StartScript(string parameters, CMediaRoom room);
    }
}
