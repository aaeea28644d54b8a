/*
 * STAND-IN for the TWS-MAL application's voice-mail script, which is not part of this product.
 * It plays the bip, records the caller until the caller hangs up or presses '#', then hangs up,
 * through the room's own public methods.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Context;
using TWS_Interfaces;
using TWS_Logger;

namespace Telvirex.TWS.MediaService
{
    public class TWS_MailServerMainScript : ICScript
    {
        #region Members
        private ManualResetEvent _evtCallEnded = new ManualResetEvent(false);
        #endregion

        #region Methods
        public string getVersion()
        {
            return "TWS_MailServerMainScript 1.0 (stand-in)";
        }

        public void onMediaDeviceEvent(CGenericCCo cco)
        {
            _evtCallEnded.Set();
        }

        public void StartScript(string parameters, CMediaRoom room)
        {
            var prm = new Dictionary<string, string>();
            foreach (string pair in parameters.Split(';'))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                if (kv.Length == 2)
                {
                    prm[kv[0]] = kv[1];
                }
            }

            // The message goes under the data directory, one folder per mailbox device.
            string rootDir = CContext.Controllers.Parameters.GetSettingValue<string>("TWS_GLOBAL", "TwsDataDirectory", @"c:\Program Files\TWS3\TWS_Web\TWS_Data");
            string file = rootDir + @"\TWS_MailServer\" + prm["Device"] + @"\" + prm["User1"] + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".wav";
            ClTrace.WriteLine("TWS_MailServerMainScript->StartScript() - record {0}", file);

            // StartRecord plays the bip before recording.
            room.StartRecord(file, true);

            bool hungUp = false;
            bool hash = false;
            while (!hungUp && !hash)
            {
                room.WaitForDTMFAsync(-1);
                CGenericMediaDeviceEvent[] evts = room.WaitForDTMFEvent(-1, 5000);
                hungUp = _evtCallEnded.WaitOne(0) || room.IsCurrentCCOFree || (evts != null && evts[evts.Length - 1]._eventType == EGenericMediaDeviceEventType.CLEAR_EVENT);
                hash = evts != null && evts[0]._dtmfEvent == "#";
            }

            // On a hang-up the room has already closed the record.
            if (!hungUp)
            {
                room.StopRecord();
                room.ClearConnectionActive();
            }
            ClTrace.WriteLine("TWS_MailServerMainScript->StartScript() - end, hungUp = {0}", hungUp);
        }
        #endregion
    }
}
