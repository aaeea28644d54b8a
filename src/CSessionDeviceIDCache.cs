/*
 * Holds one process-wide dictionary from session id to CSessionData, reached through Instance and
 * filled by GetNewSessionId or Add, which stamp the creation time and start a shared cleanup
 * timer. Every two seconds the timer removes entries older than ten seconds that still have no
 * room id, and it stops itself once the dictionary is empty. AcceptCallFrom and
 * AcceptVideoCallFrom record which caller numbers a session accepts. The GetKeyWith lookups then
 * match an incoming call against those numbers, normalized per domain by the dialing plan, and
 * mark or clear the winning session so that it answers only one call. Room-based getters first
 * resolve a room to its session key, then read one field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TWS_Constants;
using System.Timers;
using TWS_Context;
using TWS_Logger;
using System.Text.RegularExpressions;

namespace Telvirex.TWS.MediaService
{
    /// <summary>
    /// The class is itself the store, keyed by session id, so lookups use its own ContainsKey and
    /// indexer.
    /// </summary>
    public class CSessionDeviceIDCache : Dictionary<string, CSessionData>
    {
        #region variables
        /// <summary>
        /// Created on the first read of Instance.
        /// </summary>
        private static CSessionDeviceIDCache _instance = null;
        /// <summary>
        /// Shared cleanup timer, created disabled in the constructor and started by Add.
        /// </summary>
        private static Timer _deleteTimer;
        #endregion

        #region getterSetter
        public static CSessionDeviceIDCache Instance
        {
            get
            {
                lock (typeof(CSessionDeviceIDCache))
                {
                    if (_instance == null)
                        _instance = new CSessionDeviceIDCache();

                    return _instance;
                }
            }
        }
        #endregion

        #region constructor
        public CSessionDeviceIDCache()
            : base()
        {
            // Ticks every 2000 ms but stays off until the first Add, so an empty cache does no
            // periodic work.
            _deleteTimer = new System.Timers.Timer();
            _deleteTimer.Elapsed += new ElapsedEventHandler(DeleteTimer_Elapsed);
            _deleteTimer.Interval = 2000;
            _deleteTimer.Enabled = false;
        }
        #endregion


        #region methods
        /// <summary>
        /// Registers a session whose room id is still empty, which is the only kind of entry the
        /// timer may expire.
        /// </summary>
        public void Add(string key, string domainGuid, string app, string deviceNumber = "")
        {
            Add(key, string.Empty, domainGuid, app, deviceNumber);
        }

        /// <summary>
        /// A new key gets a fresh timestamp. An existing key keeps its first timestamp, domain and
        /// application, and only its room id and device number are overwritten.
        /// </summary>
        public void Add(string key, string value, string domainGuid, string app, string deviceNumber)
        {

            // The two-argument Instance.Add resolves to the base Dictionary.Add, not to these
            // overloads.
            lock (this)
            {
                if (!this.ContainsKey(key))
                    Instance.Add(key, new CSessionData(value, DateTime.Now, domainGuid, app, deviceNumber));
                else
                {
                    Instance[key].SessionRoomID = value;
                    Instance[key].DeviceNumber = deviceNumber;
                }
            }
            
            // Starting here restarts cleanup after the timer stopped itself on an empty
            // dictionary.
            lock (_deleteTimer)
            {
                if (!_deleteTimer.Enabled)
                    _deleteTimer.Start();
            }
        }

        private void DeleteTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (this.Count > 0)
            {
                //on supprime les entrées de plus de 10sec
                lock (this)
                {
                    DateTime now = DateTime.Now;
                    // An entry goes only when it is strictly older than 10000 ms and its room id
                    // is null or empty. Example: an entry created at t=0 with no room survives a
                    // tick at exactly t=10000 ms and is removed on the next tick, about two
                    // seconds later.
                    IEnumerable<string> keys = this.Where(entry => ((now - entry.Value.DateTime).TotalMilliseconds > 10000) && (String.IsNullOrEmpty(entry.Value.SessionRoomID))).Select(entry => entry.Key);
                    // The keys are copied first because removing entries while the LINQ query
                    // still enumerates the dictionary would invalidate the enumerator.
                    List<string> listKeys = keys.ToList<string>();
                    listKeys.ForEach(id => {
                        try
                        {
                            this.Remove(id);
                            CLogger.Info("sessionId=" + id + " removed");
                        }
                        catch (Exception exc)
                        {
                            // A failure on one key is logged, and the loop goes on to the
                            // remaining keys.
                            CLogger.Error(exc);
                        }
                    });
                }
            }
            else
            {
                //stop timer
                if (_deleteTimer.Enabled)
                {
                    // The count is read again under the lock Add starts the timer under, so an
                    // entry added since the check above keeps the timer running; otherwise the
                    // next Add starts it again.
                    lock (_deleteTimer)
                    {
                        if (this.Count == 0)
                            _deleteTimer.Stop();
                    }
                }
            }
        }


        /// <summary>
        /// The new GUID becomes the session id, with an empty room id and device number.
        /// </summary>
        public string GetNewSessionId(string domainGuid, string app)
        {
            string guid = string.Empty;
            lock (this)
            {
                guid = Guid.NewGuid().ToString();
                this.Add(guid, domainGuid, app, "");
            }
            return guid;
        }

        
        /// <summary>
        /// Result may be an empty room id for a session that has not joined a room yet. An empty or
        /// unknown id sets ErrorMessage to SESSION_ID_NOT_EXIST instead.
        /// </summary>
        public CResult<string> GetValue(string sessionId)
        {
            CResult<string> result = new CResult<string>();
            lock (this)
            {
                if (!String.IsNullOrEmpty(sessionId) && Instance.ContainsKey(sessionId))
                    result.Result =  this[sessionId].SessionRoomID;
                else
                    result.ErrorMessage = EError.SESSION_ID_NOT_EXIST.ToString();
            }
            
            return result ;
        }

        /// <summary>
        /// Returns an empty string for an empty or unknown id, as GetAppWithSessionId does.
        /// </summary>
        public string GetDomainGuidWithSessionId(string sessionId)
        {
            string domainGuid = string.Empty;
            lock (this)
            {
                if (!String.IsNullOrEmpty(sessionId) && ContainsKey(sessionId))
                    domainGuid = this[sessionId].DomainGuid;
            }

            return domainGuid;
        }

        public string GetAppWithSessionId(string sessionId)
        {
            string app = string.Empty;
            lock (this)
            {
                if (!String.IsNullOrEmpty(sessionId) && ContainsKey(sessionId))
                    app = this[sessionId].ApplicationShortName;
            }

            return app;
        }


        /// <summary>
        /// Reads UserGuid from the first session holding the room, or returns an empty string when
        /// none does.
        /// </summary>
        public string GetUserGuidWithSessionRoomId(string sessionRoomId)
        {
            string userGuid = string.Empty;
            lock (this)
            {
                string keySession = GetKeyWithSessionRoomId(sessionRoomId);
                if (!String.IsNullOrEmpty(keySession) && ContainsKey(keySession))
                    userGuid = this[keySession].UserGuid;
            }

            return userGuid;
        }

        /// <summary>
        /// Picks the first session, in dictionary order, that no call has claimed yet and whose
        /// device and accepted numbers match. The incoming numbers are normalized with each entry's
        /// domain.
        /// </summary>
        public string GetKeyWithContactsToAccept(string deviceNumber, string contactNber, string contact2Nber)
        {
            string key = string.Empty;
            lock (this)
            {
                List<string> listSessions = new List<string>();
                string cNber = null;
                string c2Nber = "";
                string deviceNber = "";
                string domainGuid = null;
                foreach (KeyValuePair<string, CSessionData> entry in this)
                {
                    // Normalized numbers are reused while consecutive entries share a domain.
                    // Entries are not grouped by domain, so a domain seen again later is
                    // normalized again. The first entry is always normalized (cNber is still
                    // null), whatever its domain, null included.
                    if (cNber == null || domainGuid != entry.Value.DomainGuid)
                    {
                        cNber = CContext.Controllers.DialingPlan.NormalizeNumberFromPbxToCaller(entry.Value.DomainGuid, contactNber);
                        c2Nber = CContext.Controllers.DialingPlan.NormalizeNumberFromPbxToCaller(entry.Value.DomainGuid, contact2Nber);
                        deviceNber = CContext.Controllers.DialingPlan.NormalizeNumberFromPbxToCaller(entry.Value.DomainGuid, deviceNumber);
                        domainGuid = entry.Value.DomainGuid;
                    }

                    ClTrace.WriteLine("domain={6} Nber:{0}=?{1} - Nber2:{2}=?{3} - dev:{4}=?{5}",
                        entry.Value.AcceptFrom, cNber, entry.Value.AcceptFrom2, c2Nber, entry.Value.DeviceNumber, deviceNber, domainGuid);
                    // Empty values act as wildcards: an empty normalized device matches any
                    // device, and an empty AcceptFrom or empty cNber accepts any first number. A
                    // set AcceptFrom2 must equal c2Nber exactly, even when c2Nber is empty.
                    if (!entry.Value.IsAcceptCallFromGet &&
                        (String.IsNullOrEmpty(deviceNber) || entry.Value.DeviceNumber == deviceNber) &&
                        (String.IsNullOrEmpty(entry.Value.AcceptFrom) || String.IsNullOrEmpty(cNber) || entry.Value.AcceptFrom == cNber) &&
                        (String.IsNullOrEmpty(entry.Value.AcceptFrom2) || entry.Value.AcceptFrom2 == c2Nber))
                        listSessions.Add(entry.Key);
                }

                if (listSessions != null && listSessions.Count > 0)
                {
                    key = listSessions.ElementAt(0).ToString();
                }

                // Nothing in this class clears IsAcceptCallFromGet, so a session can win this
                // lookup only once.
                if (!String.IsNullOrEmpty(key))
                    this[key].IsAcceptCallFromGet = true;
            }

            CLogger.Info("(contactNberNotR=" + contactNber + ", contact2NberNotR=" + contact2Nber + ") - sessionId Key found = " + key);

            return key;
        }


        /// <summary>
        /// Normalizes the incoming device and contact numbers inside the predicate, for every
        /// entry, using that entry's domain.
        /// </summary>
        public string GetKeyWithVideoContactToAccept(string deviceNumber, string contactNumber)
        {
            string key;
            IEnumerable<string> listSessions;
            key = string.Empty;
            lock (this)
            {
                listSessions = this.Where(entry => entry.Value.DeviceNumber == CContext.Controllers.DialingPlan.NormalizeNumberFromPbxToCaller(entry.Value.DomainGuid, deviceNumber) &&
                    entry.Value.AcceptVideoFrom == CContext.Controllers.DialingPlan.NormalizeNumberFromPbxToCaller(entry.Value.DomainGuid, contactNumber))
                    .Select(entry => entry.Key);
                // Count() and ElementAt(0) each run the deferred query again, still inside the
                // lock.
                if (listSessions != null && listSessions.Count() > 0)
                {
                    key = listSessions.ElementAt(0).ToString();
                }
                // Clearing AcceptVideoFrom makes the accept one-shot until AcceptVideoCallFrom
                // sets a number again.
                if (!String.IsNullOrEmpty(key))
                    this[key].AcceptVideoFrom = "";
            }

            CLogger.Info("(deviceNumber=" + deviceNumber + ", videoContactNumber=" + contactNumber + ") - sessionId Key found = " + key);

            return key;
        }

        public string GetKeyWithSessionRoomId(string sessionRoomId)
        {
            string key;

            IEnumerable<string> listSessions;
            key = string.Empty;
            lock (this)
            {
                // When several sessions share a room, the first in dictionary enumeration order
                // wins.
                listSessions = this.Where(entry => entry.Value.SessionRoomID == sessionRoomId).Select(entry => entry.Key);
                if (listSessions != null && listSessions.Count() > 0)
                {
                    key = listSessions.ElementAt(0).ToString();
                }
            }

            CLogger.Info("sessionId Key found = " + key);

            return key;
        }
        public string GetKeyWithCallId(string callId)
        {
            string key;
            IEnumerable<string> listSessions;
            key = string.Empty;
            lock (this)
            {
                // Contains is called on every entry's CallIDs, so each session's CallIDs must be
                // non-null.
                listSessions = this.Where(entry => entry.Value.CallIDs.Contains(callId)).Select(entry => entry.Key);
                if (listSessions != null && listSessions.Count() > 0)
                {
                    key = listSessions.ElementAt(0).ToString();
                }
            }

            CLogger.Info("(callId="+ callId+ ") - sessionId Key found = " + key);

            return key;
        }


        /// <summary>
        /// Returns an empty string when no session holds the room, like the two AcceptFrom getters
        /// that follow.
        /// </summary>
        public string GetAcceptVideoFromNumberWithSessionRoomId(string sessionRoomId)
        {
            string number = string.Empty;
            lock (this)
            {
                string keySession = GetKeyWithSessionRoomId(sessionRoomId);
                if (!String.IsNullOrEmpty(keySession) && ContainsKey(keySession))
                    number = this[keySession].AcceptVideoFrom;
            }

            return number;
        }

        public string GetAcceptFromNumberWithSessionRoomId(string sessionRoomId)
        {
            string number = string.Empty;
            lock (this)
            {
                string keySession = GetKeyWithSessionRoomId(sessionRoomId);
                if (!String.IsNullOrEmpty(keySession) && ContainsKey(keySession))
                    number = this[keySession].AcceptFrom;
            }

            return number;
        }
        public string GetAcceptFrom2NumberWithSessionRoomId(string sessionRoomId)
        {
            string number = string.Empty;
            lock (this)
            {
                string keySession = GetKeyWithSessionRoomId(sessionRoomId);
                if (!String.IsNullOrEmpty(keySession) && ContainsKey(keySession))
                    number = this[keySession].AcceptFrom2;
            }

            return number;
        }

        /// <summary>
        /// Defaults to true when no session holds the room, unlike the empty-string defaults of the
        /// sibling getters.
        /// </summary>
        public bool GetAcceptISForExternalAppWithSessionRoomId(string sessionRoomId)
        {
            bool accept = true;
            lock (this)
            {
                string keySession = GetKeyWithSessionRoomId(sessionRoomId);
                if (!String.IsNullOrEmpty(keySession) && ContainsKey(keySession))
                    accept = this[keySession].AcceptISForExternalApp;
            }

            return accept;
        }

        /// <summary>
        /// Both from and from2 must be non-null when isForExternalApp is true, because
        /// Regex.IsMatch throws on null.
        /// </summary>
        public void AcceptCallFrom(string sessionId, string from, string from2, bool isForExternalApp = true)
        {
            lock (this)
            {
                if (!String.IsNullOrEmpty(sessionId) && ContainsKey(sessionId))
                {
                    // For an external app, a value containing any digit is stored unchanged.
                    // Otherwise the value is normalized for the session's domain, and leading and
                    // trailing asterisks are trimmed from the result. Example: "*123" is kept as
                    // is for an external app but is normalized and stripped of asterisks when
                    // isForExternalApp is false.
                    string f = isForExternalApp && Regex.IsMatch(from, "\\d") ? from : CContext.Controllers.DialingPlan.NormalizeNumberFromPbxToCaller(this[sessionId].DomainGuid, from).Trim(@"*".ToCharArray());
                    string f2 = isForExternalApp && Regex.IsMatch(from2, "\\d") ? from2 : CContext.Controllers.DialingPlan.NormalizeNumberFromPbxToCaller(this[sessionId].DomainGuid, from2).Trim(@"*".ToCharArray());
                    this[sessionId].AcceptFrom = f;
                    this[sessionId].AcceptFrom2 = f2;
                    this[sessionId].AcceptISForExternalApp = isForExternalApp;

                    CLogger.Info("from=" + f + ", from2="+ f2 + ", isForExternalApp="+ isForExternalApp);
                }
                else
                {
                    CLogger.Info("sessionId null or not present");
                }
            }
        }

        public void AcceptVideoCallFrom(string sessionId, string from)
        {
            lock (this)
            {
                if (!String.IsNullOrEmpty(sessionId) && ContainsKey(sessionId))
                {
                    // Stored without normalization, while GetKeyWithVideoContactToAccept compares
                    // it against a normalized incoming number.
                    this[sessionId].AcceptVideoFrom = from;

                    CLogger.Info("videoCallfrom=" + from);
                }
                else
                {
                    CLogger.Info("sessionId null or not present");
                }
            }
        }
        #endregion
    }
}
