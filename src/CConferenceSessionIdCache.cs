/*
 * Keeps one shared dictionary that maps each conference id to its session data, and all public
 * methods read and write it through Instance under a lock on the cache object. A conference entry
 * is created by Add, which also gives every joined session room a random four-digit join code;
 * GetNewConferenceId and GetConferenceIdPrivateOrCreateNew both go through Add. Media-room counts
 * are set and decreased per conference and summed per domain over public conferences only.
 * Removing the last room of a conference whose SIP conference was flagged as created also removes
 * the conference and frees its media-control id slot in the shared CConfSessionData list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using TWS_Constants;
using TWS_Logger;

namespace Telvirex.TWS.MediaService
{
    /// <summary>
    ///     Cache for confId and confIdMedia.
    ///     Get the confIdMedia forevery confId
    /// </summary>
    public class CConferenceSessionIdCache : Dictionary<string, CConfSessionData>
    {
        #region Declaration

        /// <summary>
        /// Created lazily by Instance; every public method goes through this instance rather than
        /// through the object it was called on.
        /// </summary>
        private static CConferenceSessionIdCache _instance = null;
        /// <summary>
        /// Shared by all instances and replaced each time the constructor runs; NextRandom draws
        /// its bytes from it.
        /// </summary>
        private static RandomNumberGenerator _rConfId;

        #region Implementation of singleton class

        /// <summary>
        ///  singleton model pattren -> returns inestance
        /// </summary>
        public static CConferenceSessionIdCache Instance
        {
            get
            {
                // The check and the creation are under one lock, so only one cache is made.
                lock (typeof(CConferenceSessionIdCache))
                {
                    if (_instance == null)
                    {
                        _instance = new CConferenceSessionIdCache();
                    }
                    return _instance;
                }
            }
        }

        public CConferenceSessionIdCache()
        {
            _rConfId = new RNGCryptoServiceProvider();
        }

        /// <summary>
        /// Returns a value in [minValue, maxValue), so maxValue itself is never returned, and
        /// maxValue must be greater than minValue. It uses rejection sampling so every result is
        /// equally likely: for (1000, 9999) the range is 8999 and the limit is 4294961729 = 8999 ×
        /// 477271. Raw values at or above the limit are drawn again, so each remainder 0..8998 has
        /// the same number of sources. For example, a raw value of 10000 gives 10000 % 8999 = 1001,
        /// and the result is 2001.
        /// </summary>
        private static int NextRandom(int minValue, int maxValue)
        {
            var range = (uint)(maxValue - minValue);
            var limit = uint.MaxValue - uint.MaxValue % range;
            var bytes = new byte[4];
            uint value;
            do
            {
                _rConfId.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            } while (value >= limit);
            return (int)(minValue + value % range);
        }

        #endregion

        #endregion
        #region public 

        /// <summary>
        ///     Return the conferenceIdMedia from the conferenceId
        ///     If conferenceIdMedia is -2 -> Media control server is not registred to the server
        ///     (or no media channel was free when the conference was created)
        /// </summary>
        /// <param name="conferenceId"></param>
        /// <returns></returns>
        public string GetConferenceIdForMediaControl(string conferenceId)
        {
            // A missing conference or a null entry both return this marker instead of a media id.
            var conferenceIdMedia = "-2";
            // The lock is re-entrant, so RemoveConferenceId can call this while it already holds
            // the lock.
            lock (this)
            {
                if (Instance.ContainsKey(conferenceId) && Instance[conferenceId] != null)
                {
                    conferenceIdMedia = Instance[conferenceId].ConferenceIDMedia;
                    ClTrace.WriteLine("confId={0} - ConferenceIDMedia = {1}", conferenceId,
                        conferenceIdMedia);
                }
            }
            return conferenceIdMedia;
        }

        /// <summary>
        ///   Create a new GUID for a conferenceId.
        ///   ConferenceId is a real new Id
        ///   Also add the confId in Cache for confId and confIdMedia
        /// </summary>
        /// <returns></returns>
        public string GetNewConferenceId(string domainGuid, string conferenceId = "")
        {
            var isInvalidGuid = false;
            try
            {
                // The Guid constructor is used only as a format check; any id it rejects is logged
                // and replaced by a new GUID.
                if (string.IsNullOrEmpty(conferenceId)) isInvalidGuid = true;
                else new Guid(conferenceId);
            }
            catch (Exception e)
            {
                isInvalidGuid = true;
                CLogger.Error(e);
            }
            if(isInvalidGuid)
                conferenceId = Guid.NewGuid().ToString();
            // The return value is ignored. With an empty session room id, Add only makes sure the
            // entry and its room dictionary exist and then reports InternalError. An id that is
            // already cached keeps its existing entry and creation time.
            Add(domainGuid, conferenceId, string.Empty);
            ClTrace.WriteLine("return conferenceId=" + conferenceId);
            return conferenceId;
        }

        /// <summary>
        ///    For every conferenceId, one private conferenceId is created for the domain. (All or nothing)
        /// </summary>
        /// <param name="conferenceId"></param>
        /// <returns></returns>
        public string GetConferenceIdPrivateOrCreateNew(string domainGuid, string conferenceId)
        {
            var isPrivateConferenceIdFound = false;
            var result = string.Empty;
            lock (this)
            {
                // An existing private id is returned unchanged, so repeated calls for one
                // conference give the same private id.
                if (ContainsKey(conferenceId) && Instance[conferenceId] != null &&
                    !string.IsNullOrEmpty(Instance[conferenceId].ConferenceIDPrivate))
                {
                    isPrivateConferenceIdFound = true;
                    result = Instance[conferenceId].ConferenceIDPrivate;
                }
                // A new private id is made only for a known conference. An unknown conferenceId
                // gets an empty string and nothing is cached.
                if (!isPrivateConferenceIdFound && ContainsKey(conferenceId) && Instance[conferenceId] != null)
                {
                    var guidPrivate = Guid.NewGuid();
                    result = guidPrivate.ToString();
                    Instance[conferenceId].ConferenceIDPrivate = result;
                    // The private id becomes a private conference of the domain in the cache, so
                    // it can be flagged created and joined (media id "-1").
                    Add(domainGuid, result, string.Empty, true);
                }
            }
            ClTrace.WriteLine("ConfId={0} - ConferenceIDPrivate={1}", conferenceId, result);
            return result;
        }

        /// <summary>
        ///     confId added in cache if not exist.
        ///     conference GUID and sessionRoomIds are in local cache inside Cconference class
        /// </summary>
        /// <param name="confId"></param>
        /// <returns></returns>
        public EError Add(string domainGuid, string confId, string sessionRoomId,
            bool isPrivateConference = false)
        {
            // Returns InternalError when no room was added, either because sessionRoomId is empty
            // or because the room is already in the conference. In both cases the conference entry
            // is still ensured.
            var result = EError.NoError;
            lock (this)
            {
                // An existing entry is never replaced, so its domain, creation time and private
                // flag stay as they were first stored.
                if (!ContainsKey(confId))
                {
                    ClTrace.WriteLine("Adding");
                    Instance.Add(confId, new CConfSessionData(domainGuid, confId,
                        DateTime.Now, isPrivateConference));
                }
                if (Instance[confId].SessionRoomIDsAndCodes == null)
                {
                    Instance[confId].SessionRoomIDsAndCodes =
                        new Dictionary<string, int>();
                }
                if (!string.IsNullOrEmpty(sessionRoomId) &&
                    !Instance[confId].SessionRoomIDsAndCodes.ContainsKey(sessionRoomId))
                {
                    // A code already held by a room of any conference, one with an empty id
                    // included, is drawn again, because GetConferenceIdByConfereeCode returns the
                    // first conference that holds a matching code.
                    int sessionRoomCode;
                    do
                    {
                        sessionRoomCode = NextRandom(1000, 9999);
                    } while (Values.Any(c => c != null && c.SessionRoomIDsAndCodes != null && c.SessionRoomIDsAndCodes.ContainsValue(sessionRoomCode)));
                    // A room that is already present keeps its first code, because this branch
                    // runs only for new room ids.
                    Instance[confId].SessionRoomIDsAndCodes.Add(sessionRoomId,
                        sessionRoomCode);
                    ClTrace.WriteLine(
                        "Added on sessionRoomId={0} - ConfId={1} - ConfereeCode={2} - isPrivateConference = {3}",
                        sessionRoomId, confId, sessionRoomCode, isPrivateConference);
                }
                else
                    result = EError.InternalError;
            }
            ClTrace.WriteLine("return " + result);
            return result;
        }

        /// <summary>
        ///     Flag the state of a conference.
        ///     Conference is flagged when the real SIP conference is created
        ///     in the communication server. No need to recreate it
        ///     when a new device joint for the whole conference.
        ///     DONT DELETE!
        ///     Even the device is not in the conference list confId - sessionRoomIds ask Server again when join conference
        /// </summary>
        /// <param name="confId"></param>
        public void SetSIPConferenceCreated(string confId)
        {
            lock (this)
            {
                // Unknown conferences are ignored. The flag is only ever set to true; it goes away
                // only when the entry is removed.
                if (Instance.ContainsKey(confId))
                {
                    Instance[confId].SipConferenceRoomIsCreated = true;
                    ClTrace.WriteLine("confId={0} - SipConferenceRoomIsCreated = {1}", confId,
                        Instance[confId].SipConferenceRoomIsCreated);
                }
            }
        }

        /// <summary>
        ///     ONLY IN THE PUBLIC CONFERENCE
        ///     Record the number of used and reserved media rooms
        ///     normaly this number = number of session (number of device is in thx conference)
        ///     but sometime there are more and SetCountReservedMediaRooms is called to set this number
        /// </summary>
        /// <param name="confId"></param>
        /// <param name="countReservedMediaRooms"></param>
        public void SetCountReservedMediaRooms(string confId, int countReservedMediaRooms)
        {
            lock (this)
            {
                // The count is overwritten, not added to; unknown conferences are ignored.
                if (Instance.ContainsKey(confId) && Instance[confId] != null)
                {
                    Instance[confId].CountReservedMediaRooms = countReservedMediaRooms;
                    ClTrace.WriteLine("confId={0} - countReservedMediaRooms = {1}", confId,
                        countReservedMediaRooms);
                }
            }
        }

        /// <summary>
        ///     ONLY IN THE PUBLIC CONFERECE
        ///     Decrease 1 reserved media room if this number is > 0
        /// </summary>
        /// <param name="confId"></param>
        public void Decrease1ReservedMediaRooms(string confId)
        {
            lock (this)
            {
                if (Instance.ContainsKey(confId) && Instance[confId] != null)
                {
                    var countReservedMediaRooms = Instance[confId].CountReservedMediaRooms;
                    // The count never goes below zero: 1 becomes 0, and 0 stays 0.
                    if (countReservedMediaRooms > 0)
                        countReservedMediaRooms--;
                    Instance[confId].CountReservedMediaRooms = countReservedMediaRooms;
                    ClTrace.WriteLine("confId={0} - countReservedMediaRooms = {1}", confId,
                        Instance[confId].CountReservedMediaRooms);
                }
            }
        }

        /// <summary>
        ///     Count the number of reserved and unused media rooms
        ///     ONLY IN THE PUBLIC CONFERENCE!
        /// </summary>
        public int CountDomainReservedMediaRoomsAndNotUsedYet(string domainGuid)
        {
            var result = 0;

            lock (this)
            {
                // The query is deferred, so it runs inside the lock when Count and ToList
                // enumerate it. Private conferences and other domains are left out.
                var resultQuery = from c in Instance.Values
                    where c.DomainGuid == domainGuid && !c.IsThisConferencePrivate
                    select (c.CountReservedMediaRooms);
                // When the domain has no public conference, the sum stays 0.
                if (resultQuery != null && resultQuery.Count() > 0)
                {
                    resultQuery.ToList().ForEach(c => result += c);
                }
            }
            ClTrace.WriteLine("return result = " + result);
            return result;
        }

        /// <summary>
        ///     Count the number of currently used media rooms
        ///     ONLY IN THE PUBLIC CONFERENCE
        /// </summary>
        public int CountDomainCurrentUsedMediaRooms(string domainGuid)
        {
            var result = 0;

            lock (this)
            {
                // Same filter as the reserved count. It sums CountCurrentMediaRooms, which is read
                // from each entry as it is.
                var resultQuery = from c in Instance.Values
                    where c.DomainGuid == domainGuid && !c.IsThisConferencePrivate
                    select (c.CountCurrentMediaRooms);
                if (resultQuery != null && resultQuery.Count() > 0)
                {
                    resultQuery.ToList().ForEach(c => result += c);
                }
            }
            ClTrace.WriteLine("return result = " + result);
            return result;
        }

        /// <summary>
        ///     ONLY IN THE PUBLIC CONFERENCE
        /// </summary>
        /// <param name="confId"></param>
        /// <returns></returns>
        public int CountUsedAndReservedMediaRoomsForThisConference(string confId)
        {
            var result = 0;

            lock (this)
            {
                // Despite the name, only the reserved count of the conference is returned; an
                // unknown conference gives 0.
                if (Instance.ContainsKey(confId) && Instance[confId] != null)
                {
                    result = Instance[confId].CountReservedMediaRooms;
                    ClTrace.WriteLine("confId={0} - result = {1}", confId, result);
                }
            }
            return result;
        }

        /// <summary>
        ///     Gets the state of a conference.
        ///     Conference is flagged when the real SIP conference is created
        ///     in the communication server. No need to recreate it
        ///     when a new device joint for the whole conference.
        ///     Even the device is not in the conference list confId - sessionRoomIds ask Server again when join conference
        /// </summary>
        /// <param name="confId"></param>
        public bool IsSIPConferenceCreated(string confId)
        {
            var result = false;
            lock (this)
            {
                // An unknown conference or a null entry reports false, so callers treat it as not
                // yet created.
                if (Instance.ContainsKey(confId) && Instance[confId] != null)
                {
                    result = Instance[confId].SipConferenceRoomIsCreated;
                    ClTrace.WriteLine("confId={0} - SipConferenceRoomIsCreated = {1}", confId,
                        Instance[confId].SipConferenceRoomIsCreated);
                }
            }
            return result;
        }

        /// <summary>
        ///     When there is an Empty conference
        /// </summary>
        /// <param name="confId"></param>
        public void RemoveConferenceId(string confId)
        {
            lock (this)
            {
                ClTrace.WriteLine("Start confId= " + confId);
                if (Instance.ContainsKey(confId))
                {
                    try
                    {
                        // The lock on the shared list is always taken after the lock on the cache,
                        // in that order.
                        lock (CConfSessionData.MediaControlConferenceIDListUsedOrNot)
                        {
                            // The id is the string kept by the entry, converted to an int and used
                            // as the index of its used-or-not slot; a private conference's -1, or the
                            // -2 of one that found no free channel, holds no slot and leaves the pool
                            // as it is. If the conversion or the slot update throws, the error is
                            // only logged and the entry is still removed below.
                            var conIdMedia = Convert.ToInt32(GetConferenceIdForMediaControl(confId));
                            if (conIdMedia > 0)
                            {
                                CConfSessionData.MediaControlConferenceIDListUsedOrNot[conIdMedia] = false;
                                ClTrace.WriteLine("confId= " + confId + "with conIdMedia = " + conIdMedia +
                                                  " set to not used");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.Error(ex);
                    }
                    Instance.Remove(confId);
                    ClTrace.WriteLine("confId={0} removed", confId);
                }
            }
        }

        /// <summary>
        ///      When a conference is emty, remove it because 
        ///      Conference will be recreated when a new device joins
        /// </summary>
        public void RemoveConfereeId(string confId, string sessionRoomId)
        {
            lock (this)
            {
                // The room is removed only when the conference and the room both exist; otherwise
                // the emptiness check below still runs.
                if (Instance.ContainsKey(confId) &&
                    Instance[confId] != null &&
                    Instance[confId].SessionRoomIDsAndCodes.ContainsKey(sessionRoomId))
                {
                    Instance[confId].SessionRoomIDsAndCodes.Remove(sessionRoomId);
                    ClTrace.WriteLine("confId={0} - sessionRoomId={1} removed", confId, sessionRoomId);
                }
                // A conference is removed only when its SIP conference was flagged as created and
                // no room is left. An empty conference that was never flagged stays in the cache.
                // Both calls re-enter the lock already held here.
                if (IsSIPConferenceCreated(confId) &&
                    IsAConferenceEmpty(confId)
                    )
                {
                    RemoveConferenceId(confId);
                    ClTrace.WriteLine("confId={0} removed", confId);
                }
            }
        }

        /// <summary>
        /// </summary>
        /// <param name="confId"></param>
        /// <param name="sessionRoomId"></param>
        /// <returns></returns>
        public bool IsConfereeRoomIdIn(string confId, string sessionRoomId)
        {
            lock (this)
            {
                // True only when the conference is cached and holds this room id.
                if (Instance.ContainsKey(confId) &&
                    Instance[confId] != null &&
                    Instance[confId].SessionRoomIDsAndCodes.ContainsKey(sessionRoomId))
                {
                    ClTrace.WriteLine("sessionRoomId={1} in confrence confId={0}", confId, sessionRoomId);
                    return true;
                }
            }
            ClTrace.WriteLine("sessionRoomId={1} is not in confrence confId={0}", confId, sessionRoomId);
            return false;
        }

        /// <summary>
        /// </summary>
        /// <param name="confereeCode"></param>
        /// <returns></returns>
        public string GetConferenceIdByConfereeCode(int confereeCode)
        {
            var conferenceId = "";
            lock (this)
            {
                // Search by conferenceIds
                foreach (var key in Keys)
                {
                    // Search by SessionRoomId
                    if (Instance[key] != null
                        && Instance[key].SessionRoomIDsAndCodes != null
                        && Instance[key].SessionRoomIDsAndCodes.ContainsValue(confereeCode))
                    {
                        conferenceId = key;
                        break;
                    }
                }
            }
            ClTrace.WriteLine("confId={0} ?found by confereeCode={1}", conferenceId, confereeCode);
            return conferenceId;
        }

        /// <summary>
        /// </summary>
        /// <param name="confId"></param>
        /// <returns></returns>
        public bool IsAConferenceEmpty(string confId)
        {
            lock (this)
            {
                // Returns false only when a cached conference has at least one room. An unknown
                // conference, a null entry or a missing room dictionary all count as empty.
                if (Instance.ContainsKey(confId) &&
                    Instance[confId] != null &&
                    Instance[confId].SessionRoomIDsAndCodes != null &&
                    Instance[confId].SessionRoomIDsAndCodes.Count > 0)
                {
                    ClTrace.WriteLine("confId={0} conference is not empty", confId);
                    return false;
                }
            }
            ClTrace.WriteLine("confId={0} conference is empty", confId);
            return true;
        }

        /// <summary>
        ///     conferenceId found by sipsessionRoomId
        /// </summary>
        /// <param name="confId"></param>
        /// <returns></returns>
        public bool IsTheLastConferenceDevice(string confId, string sessionRoomId)
        {
            lock (this)
            {
                // True only when the conference has exactly one room and that room is
                // sessionRoomId. For example, rooms {A} with A gives true, while rooms {A, B} with
                // A gives false.
                if (Instance.ContainsKey(confId) &&
                    Instance[confId] != null &&
                    Instance[confId].SessionRoomIDsAndCodes != null &&
                    Instance[confId].SessionRoomIDsAndCodes.Count == 1 &&
                    Instance[confId].SessionRoomIDsAndCodes.ContainsKey(sessionRoomId))
                {
                    ClTrace.WriteLine("confId={0} sessionRoomId{1} is the last", confId, sessionRoomId);
                    return true;
                }
            }
            ClTrace.WriteLine("confId={0} sessionRoomId{1} is not the last", confId, sessionRoomId);
            return false;
        }

        #endregion
    }
}
