/*
 * The applications' sessions: the start publishes this object beside the rooms, at
 * tcp://127.0.0.1:<port>/Sessions, and an application opens through it the session of the room
 * it books, which the rooms then read from CSessionDeviceIDCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TWS_Logger;

namespace Telvirex.TWS.MediaService
{
    public class CSessionService : MarshalByRefObject
    {
        #region Fields

        private readonly List<CMediaRoom> _rooms;

        #endregion

        #region Constructor

        public CSessionService(List<CMediaRoom> rooms)
        {
            _rooms = rooms;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Opens a session for the room of the device, with its user and external-app flag, and
        /// returns its key; an unknown device gives an empty string and registers nothing.
        /// </summary>
        public string GetNewSessionId(string deviceNumber, string userGuid, bool isForExternalApp)
        {
            CMediaRoom room = _rooms.FirstOrDefault(r => r._deviceNumber == deviceNumber);
            if (room == null)
            {
                ClTrace.WriteLine("CSessionService->GetNewSessionId() - no room for device {0}", deviceNumber);
                return string.Empty;
            }
            string key = CSessionDeviceIDCache.Instance.GetNewSessionId(room._domainGuid, room._app);
            CSessionDeviceIDCache.Instance.Add(key, room.GetNewId(), room._domainGuid, room._app, deviceNumber);
            CSessionDeviceIDCache.Instance[key].UserGuid = userGuid;
            CSessionDeviceIDCache.Instance.AcceptCallFrom(key, "", "", isForExternalApp);
            ClTrace.WriteLine("CSessionService->GetNewSessionId() - session {0} for device {1}, user {2}", key, deviceNumber, userGuid);
            return key;
        }

        /// <summary>
        /// No lease: the object stays published for the life of the service.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #endregion
    }
}
