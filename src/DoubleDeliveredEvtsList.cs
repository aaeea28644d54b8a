using Telvirex.TWS.GenericClass;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TWS_Constants;
using TWS_Logger;

namespace Telvirex.TWS.MediaService
{
    /// <summary>
    /// Maps "device-callLogId" to the last CGenericCCo seen. A key lives about three seconds, so
    /// the same connected call is delivered only once in that window.
    /// </summary>
    public class DoubleDeliveredEvtsList : Dictionary<string, CGenericCCo>
    {
        public DoubleDeliveredEvtsList()
            : base()
        {
        }

        /// <summary>
        /// Check if cco is already running
        /// </summary>
        /// <param name="cco"></param>
        /// <returns></returns>
        private bool Contains(CGenericCCo cco)
        {
            lock (this)
            {
                if (cco != null && cco.m_Connections != null && cco.m_Connections.Length > 0)
                {
                    ClTrace.WriteLine("ccoState={0} - callLogId={1} - connState={2} - userGuid={3}", cco.m_ccoState, cco.m_Connections[0].m_callLogId, cco.m_Connections[0].m_currentState, cco.m_Connections[0].m_userGuid);
                    if ((cco.m_ccoState == ECCoState.CCS_DONE) || (cco.m_ccoState == ECCoState.CCS_ERROR))
                    {
                        if (cco.m_Connections[0].m_currentState == EConnectionState.CONN_STATE_CONNECTED &&
                            !string.IsNullOrEmpty(cco.m_Connections[0].m_callLogId))
                        {
                            ClTrace.WriteLine("device={0} - callLogId={1}", cco.m_Connections[0].m_deviceNumber, cco.m_Connections[0].m_callLogId);
                            // The key is built from the first connection only. Other connections
                            // never affect the duplicate check.
                            return ContainsKey(cco.m_Connections[0].m_deviceNumber + "-" + cco.m_Connections[0].m_callLogId);
                        }
                        else
                        {
                            ClTrace.WriteLine("values are false");
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    ClTrace.WriteLine(" cco = null or conn = null or conn.lgth = 0");
                }
            }
            return true;
        }
        /// <summary>
        /// Return true if none of cco exists
        /// </summary>
        /// <param name="ccos"></param>
        /// <returns></returns>
        public bool Authorized(CGenericCCo[] ccos)
        {
            if (ccos != null && ccos.Length > 0)
            {
                // Only the first cco of the array is checked, and an empty or null array is
                // refused.
                return Authorized(ccos[0]);
            }
            return false;
        }
        /// <summary>
        /// Return true if none of cco exists
        /// </summary>
        /// <param name="cco"></param>
        /// <returns></returns>
        public bool Authorized(CGenericCCo cco)
        {
            if (cco != null && cco.m_Connections != null && cco.m_Connections.Length > 0 &&
                cco.m_Connections[0] != null)
            {
                // A first connection that is not in the connected state is always authorized and
                // never recorded.
                if (cco.m_Connections[0].m_currentState == EConnectionState.CONN_STATE_CONNECTED)
                {
                    // Contains runs under the same lock as the add below, so of two threads with
                    // the same call only the first passes this check.
                    lock (this)
                    {
                        if (Contains(cco))
                        {
                            ClTrace.WriteLine("return false");
                            return false;
                        }

                        // Reached only for a done or errored cco whose key is not yet present.
                        // Contains returns true for every other cco and stops it before this point.
                        string ccoId = cco.m_Connections[0].m_deviceNumber + "-" + cco.m_Connections[0].m_callLogId;
                        ClTrace.WriteLine("key = {0}", ccoId);

                        //add to dictionary
                        if (ContainsKey(ccoId))
                            this[ccoId] = cco;
                        else
                            Add(ccoId, cco);

                        //create thread to remover expired dir value
                        Thread t = new Thread(RemoveOldId) { IsBackground = true };
                        // The thread removes the key after three seconds, even if a later call has
                        // overwritten the entry in that time.
                        t.Start(cco.m_Connections[0].m_deviceNumber + "-" + cco.m_Connections[0].m_callLogId);
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
            else
            {
                ClTrace.WriteLine("cco = null or conn = null or conn.lgth = 0");
            }
            ClTrace.WriteLine("return false");
            return false;
        }

        /// <summary>
        /// Remove from dictionary after 3 secs -> this is necessary to be able to receive the cco if something bad occurs
        /// </summary>
        /// <param name="id"></param>
        public void RemoveOldId(object id)
        {
            // The delay is the duplicate-suppression window. Once it expires the same call can be
            // authorized again.
            Thread.Sleep(3000);
            lock (this)
            {
                Remove((string)id);
            }
        }
    }
}
