/*
 * Holds per-session and per-conference state for the media service. CSessionData records one
 * session room: its device, user, application, accept-from filters and the call ids attached
 * through AddCallId, which turns away empty and repeated ids. CConfSessionData records a
 * conference and the session rooms in it. Constructing a public conference claims a media channel
 * key from a static pool that every instance shares, and the pool is built once from
 * CountAllMediaChannels. Private conferences take nothing from that pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvirex.TWS.GenericClass;
using TWS_Logger;

namespace Telvirex.TWS.MediaService
{
    /// <summary>
    /// One session room's state. DateTime, DomainGuid and ApplicationShortName are fixed by the
    /// constructor; the other properties can be changed afterwards through their setters.
    /// </summary>
    public class CSessionData
    {
        string _sessionRoomID;
        DateTime _dateTime;
        string _domainGuid;
        string _deviceNumber;
        string _userGuid;
        string _app;
        string _acceptFrom;
        string _acceptFrom2;
        string _acceptVideoFrom;
        bool _acceptISForExternalApp;
        bool _isAcceptCallFromGet;
        /// <summary>
        /// Both constructors create this list empty and AddCallId fills it with unique, non-empty
        /// ids. The CallIDs setter replaces the whole list and does not apply those checks.
        /// </summary>
        List<string> _callIds;

        public string SessionRoomID
        {
            get
            {
                return _sessionRoomID;
            }
            set
            {
                _sessionRoomID = value;
            }
        }

        public DateTime DateTime
        {
            get { return _dateTime; }
        }

        public string DomainGuid
        {
            get { return _domainGuid; }
        }

        public string DeviceNumber
        {
            get
            {
                return _deviceNumber;
            }
            set
            {
                _deviceNumber = value;
            }
        }

        public string UserGuid
        {
            get
            {
                return _userGuid;
            }
            set
            {
                _userGuid = value;
            }
        }

        public string ApplicationShortName
        {
            get { return _app; }
        }

        public string AcceptFrom
        {
            get
            {
                return _acceptFrom;
            }
            set
            {
                _acceptFrom = value;
            }
        }

        public string AcceptFrom2
        {
            get
            {
                return _acceptFrom2;
            }
            set
            {
                _acceptFrom2 = value;
            }
        }

        public string AcceptVideoFrom
        {
            get
            {
                return _acceptVideoFrom;
            }
            set
            {
                _acceptVideoFrom = value;
            }
        }

        public bool AcceptISForExternalApp
        {
            get
            {
                return _acceptISForExternalApp;
            }
            set
            {
                _acceptISForExternalApp = value;
            }
        }

        public bool IsAcceptCallFromGet
        {
            get
            {
                return _isAcceptCallFromGet;
            }
            set
            {
                _isAcceptCallFromGet = value;
            }
        }
        public List<string> CallIDs
        {
            get
            {
                return _callIds;
            }
            set
            {
                _callIds = value;
            }
        }
                       
        /// <summary>
        /// Used when the session is tied to a device. The three accept filters start as empty
        /// strings, so the AcceptFrom properties read "" rather than null, and UserGuid stays null
        /// until it is set.
        /// </summary>
        public CSessionData(string sessionRoomId, DateTime dateTime, string domainGuid, string app, string deviceNumber)
        {
            this._sessionRoomID = sessionRoomId;
            this._dateTime = dateTime;
            this._domainGuid = domainGuid;
            this._deviceNumber = deviceNumber;
            this._app = app;
            this._acceptVideoFrom = this._acceptFrom = this._acceptFrom2 = String.Empty;
            this._callIds = new List<string>();

            // Both constructors use these defaults: external-app acceptance is on and
            // accept-call-from-get is off.
            this._acceptISForExternalApp = true;
            this._isAcceptCallFromGet = false;
        }

        /// <summary>
        /// Used when the session is described by its accept filters instead of a device.
        /// DeviceNumber and UserGuid stay null, and only AcceptVideoFrom starts empty.
        /// </summary>
        public CSessionData(string sessionRoomId, DateTime dateTime, string domainGuid, string app, string acceptFrom, string acceptFrom2)
        {
            this._sessionRoomID = sessionRoomId;
            this._dateTime = dateTime;
            this._domainGuid = domainGuid;
            this._app = app;
            this._acceptFrom = acceptFrom;
            this._acceptFrom2 = acceptFrom2;
            this._acceptVideoFrom = string.Empty;
            this._callIds = new List<string>();

            this._acceptISForExternalApp = true;
            this._isAcceptCallFromGet = false;
        }

        /// <summary>
        /// Returns 0 when callId was appended. Returns -251, leaving the list unchanged, when
        /// callId is null, empty or already present. Example: adding "a" to an empty list gives 0,
        /// and adding "a" again gives -251. The duplicate check uses default string equality, so
        /// "A" and "a" count as different ids.
        /// </summary>
        public int AddCallId(string callId)
        {
            int ret = 0;
            if (!string.IsNullOrEmpty(callId) && !this._callIds.Contains(callId))
            {
                this._callIds.Add(callId);
                ClTrace.WriteLine("callId={0} added for sessionId={1}", callId, this._sessionRoomID);
            }
            else
            {
                ret = -251;
            }
            return ret;
        }
    }//CSessionData

    /// <summary>
    /// Conference data. Each public conference takes the lowest free media channel number from a
    /// shared static pool, or "-2" when none is free.
    /// </summary>
    public class CConfSessionData
    {
        string _confId;
        string _confIdPrivate;
        string _confIdMediaControl;
        string _domainGuid;
        DateTime _dateTime;
        bool _sipConferenceRoomIsCreated;
        bool _isThisConferencePrivate;
        /// <summary>
        /// Changed only through the CountReservedMediaRooms setter. The class itself neither reads
        /// nor updates it, unlike CountCurrentMediaRooms, which is derived.
        /// </summary>
        int _countReservedMediaRooms;
        /// <summary>
        /// Session room ids in this conference, each with an integer code. CountCurrentMediaRooms
        /// reports this dictionary's entry count.
        /// </summary>
        Dictionary<string, int> _sessionRoomIDsAndCodes;
        /// <summary>
        /// Read only when the pool is first built. A value of zero or below puts no limit on the
        /// pool beyond its 100 keys.
        /// </summary>
        public static int CountAllMediaChannels;
        /// <summary>
        /// A value of true marks a key as taken. The field is static, so one pool serves every
        /// CConfSessionData in the process.
        /// </summary>
        static Dictionary<int, bool> _mediaControlConferenceIDListUsedOrNot;
        public static Dictionary<int, bool> MediaControlConferenceIDListUsedOrNot
        {
            get
            {
                // The pool is built on first access. CountAllMediaChannels must be set before
                // then, because later changes have no effect. The lazy build is locked, so two
                // first accesses at the same time share one pool.
                lock (typeof(CConfSessionData))
                {
                    if (_mediaControlConferenceIDListUsedOrNot == null)
                    {
                        int count = 100;
                        ClTrace.WriteLine("CountAllMediaChannels = {0}", CountAllMediaChannels);
                        _mediaControlConferenceIDListUsedOrNot = new Dictionary<int, bool>();
                        // Keys run from 1 to 100. Keys above CountAllMediaChannels are no channel
                        // and start as used, so only the existing channels are handed out. For
                        // example, with 10 channels the keys 1 to 10 are free; 0 (not set) leaves
                        // all 100 free.
                        for (int i = 0; i < count; i++)
                        {
                            // Worked case: with 150 channels, i only runs from 0 to 99 and never
                            // reaches 150, so every key stays free and the pool holds at most 100
                            // keys.
                            bool vl = CountAllMediaChannels > 0 && i >= CountAllMediaChannels;
                            _mediaControlConferenceIDListUsedOrNot.Add(i + 1, vl);
                        }
                    }
                    return _mediaControlConferenceIDListUsedOrNot;
                }
            }
        }

        public string ConferenceID
        {
            get
            {
                return this._confId;
            }
            set
            {
                this._confId = value;
            }
        }

        public string ConferenceIDPrivate
        {
            get
            {
                return this._confIdPrivate;
            }
            set
            {
                this._confIdPrivate = value;
            }
        }

        public string ConferenceIDMedia
        {
            get
            {
                return this._confIdMediaControl;
            }
            set
            {
                this._confIdMediaControl = value;
            }
        }

        public string DomainGuid
        {
            get { return _domainGuid; }
        }

        public Dictionary<string, int> SessionRoomIDsAndCodes
        {
            get
            {
                return this._sessionRoomIDsAndCodes;
            }
            set
            {
                this._sessionRoomIDsAndCodes = value;
            }
        }

        public DateTime DateTime
        {
            get { return _dateTime; }
        }

        public int CountReservedMediaRooms
        {
            get { return _countReservedMediaRooms; }
            set { _countReservedMediaRooms = value; }
        }

        /// <summary>
        /// Counts the entries in SessionRoomIDsAndCodes, so it follows whatever callers add to that
        /// dictionary. CountReservedMediaRooms, by contrast, changes only when it is set.
        /// </summary>
        public int CountCurrentMediaRooms
        {
            get { return _sessionRoomIDsAndCodes.Count; }
        }

        public bool SipConferenceRoomIsCreated
        {
            get
            {
                return _sipConferenceRoomIsCreated;
            }
            set
            {
                this._sipConferenceRoomIsCreated = value;
            }
        }

        public bool IsThisConferencePrivate
        {
            get
            {
                return _isThisConferencePrivate;
            }
        }

        /// <summary>
        /// ConferenceIDPrivate starts empty and SipConferenceRoomIsCreated starts false. The last
        /// step of the constructor decides ConferenceIDMedia.
        /// </summary>
        public CConfSessionData(string domainGuid, string conferenceId, DateTime dateTime, bool isThisConferencePrivate)
        {
            this._confId = conferenceId;
            this._confIdPrivate  = string.Empty;
            this._domainGuid = domainGuid;
            this._dateTime = dateTime;
            this._sipConferenceRoomIsCreated = false;
            this._isThisConferencePrivate = isThisConferencePrivate;
            this._sessionRoomIDsAndCodes = new Dictionary<string, int>();

            // A private conference gets "-1" and claims no pool key, so it never uses up a
            // channel.
            if (this._isThisConferencePrivate) this._confIdMediaControl = "-1";
            else 
            {
                // The scan and the claim both run under the pool dictionary's lock, so two public
                // conferences built at the same time cannot take the same key. The getter's type
                // lock is released before this lock is taken.
                lock (MediaControlConferenceIDListUsedOrNot)
                {
                    // Keys are sorted ascending and only the free ones are kept, so q[0] is the
                    // lowest free key. Example: with keys 1 and 2 taken and 3 free, key 3 is
                    // marked taken and ConferenceIDMedia becomes "3".
                    int[] q = MediaControlConferenceIDListUsedOrNot.OrderBy(kv => kv.Key).Where(kv => kv.Value == false).Select(kv => kv.Key).ToArray();
                    if (q != null && q.Count() > 0)
                    {
                        MediaControlConferenceIDListUsedOrNot[q[0]] = true;
                        this._confIdMediaControl = q[0].ToString();
                        ClTrace.WriteLine("_confIdMediaControl = " + this._confIdMediaControl);
                    }
                    // With no free key, "-2" (no media channel) is kept rather than a key that
                    // another conference holds.
                    else this._confIdMediaControl = "-2";
                }
            }
            ClTrace.WriteLine("_confIdMediaControl = " + this._confIdMediaControl + " - _confId = " + this._confId + " - _sipConferenceRoomIsCreated=" + this._sipConferenceRoomIsCreated);
        }
    }//CConfSessionData
}
