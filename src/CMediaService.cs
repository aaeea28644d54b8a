/*
 * The start of the media service: loads the data file, creates the PBX and media-server
 * stand-ins, one media room per device, publishes the rooms and the session service with .NET
 * Remoting on 127.0.0.1, then reads console lines for the PBX stand-in until end of input or "quit".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

using Telvirex.TWS.GenericClass;
using TWS_Context;
using TWS_Logger;

namespace Telvirex.TWS.MediaService
{
    public static class CMediaService
    {
        #region Methods

        public static int Main(string[] args)
        {
            CContext.Load(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CContext.DataFileName));

            CPbxSimulator pbx = new CPbxSimulator();
            List<CMediaRoom> rooms = CreateRooms(pbx);

            Hashtable properties = new Hashtable { { "port", CContext.Data.Port }, { "bindTo", "127.0.0.1" } };
            ChannelServices.RegisterChannel(new TcpChannel(properties, null, new BinaryServerFormatterSinkProvider { TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full }), false);
            foreach (CMediaRoom room in rooms)
            {
                RemotingServices.Marshal(room, "MediaRoom" + room._deviceNumber);
            }
            RemotingServices.Marshal(new CSessionService(rooms), "Sessions");
            Console.WriteLine("MediaService ready: {0} rooms at tcp://127.0.0.1:{1}/MediaRoom<device>, sessions at /Sessions", rooms.Count, CContext.Data.Port);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string answer = pbx.Command(line);
                if (!string.IsNullOrEmpty(answer))
                {
                    Console.WriteLine(answer);
                }
            }
            rooms.ForEach(r => r.ShutDown());
            return 0;
        }

        /// <summary>
        /// One room per device of the data file, with its application, media control and event
        /// providers, joined to the stand-ins' events and started.
        /// </summary>
        public static List<CMediaRoom> CreateRooms(CPbxSimulator pbx)
        {
            CGenericEventProvider evtProvider = new CGenericEventProvider("events");
            CGenericEventProvider confEvtProvider = new CGenericEventProvider("conference events");
            List<CMediaRoom> rooms = new List<CMediaRoom>();

            CMediaRoom.MediaDevicesList = CContext.Data.Devices.GroupBy(d => d.DomainGuid).ToDictionary(g => g.Key, g => g.Select(d => d.Number).ToList());
            foreach (CDeviceRecord record in CContext.Data.Devices)
            {
                CDevice device = new CDevice { Number = record.Number, Guid = record.Guid, DomainGuid = record.DomainGuid };
                CMediaRoom room = new CMediaRoom(device, pbx.GetMonitor(device.Number), record.RoomId, evtProvider, confEvtProvider);
                room._app = record.Application;
                room._mediaControl = new CMediaServer(room);
                pbx.Register(device, room);
                room.StartMediaDevice();
                ClTrace.WriteLine("CMediaService->CreateRooms() - room {0} for {1} ({2})", record.RoomId, device.Number, room._app);
                rooms.Add(room);
            }
            return rooms;
        }

        #endregion
    }
}
