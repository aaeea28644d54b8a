/*
 * STAND-IN for the TWS-VIS application's conference script, which is not part of this product.
 * It puts the caller into the room's conference, or a new one, marks it created, and leaves it
 * when the call ends.
 */
using System.Threading;

using Telvirex.TWS.GenericClass;
using TWS_Interfaces;
using TWS_Logger;

namespace Telvirex.TWS.MediaService
{
    public class TWS_ScriptCNF : ICScript
    {
        #region Members
        private ManualResetEvent _evtCallEnded = new ManualResetEvent(false);
        #endregion

        #region Methods
        public string getVersion()
        {
            return "TWS_ScriptCNF 1.0 (stand-in)";
        }

        public void onMediaDeviceEvent(CGenericCCo cco)
        {
            _evtCallEnded.Set();
        }

        public void StartScript(string parameters, CMediaRoom room)
        {
            CConferenceSessionIdCache conferences = CConferenceSessionIdCache.Instance;

            // The room's conference is kept when it has one; otherwise a new one is made.
            string confId = conferences.GetNewConferenceId(room._domainGuid, room.GetConferenceId());
            room.SetConferenceId(confId);

            if (!conferences.IsSIPConferenceCreated(confId))
            {
                // This first join announces the conference (CONFERENCE_CREATED); the join below
                // connects the media once the conference is marked created.
                room.JoinConferenceMedia(confId);
                conferences.SetSIPConferenceCreated(confId);
                CMediaRoom.SetAutoResetEvtWaitForConferenceCreated(confId);
            }
            int err = room.JoinConferenceMedia(confId);
            ClTrace.WriteLine("TWS_ScriptCNF->StartScript() - confId = {0}, join = {1}", confId, err);

            while (!_evtCallEnded.WaitOne(1000) && !room.IsCurrentCCOFree)
            {
            }
            room.LeaveConference(confId);
            ClTrace.WriteLine("TWS_ScriptCNF->StartScript() - left {0}", confId);
        }
        #endregion
    }
}
