using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telvirex.TWS.MediaService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MediaService.Tests
{
    /// <summary>
    /// The rooms as MediaService.exe creates them, on a PBX stand-in whose far ends answer fast,
    /// with what the event channel writes to the console captured.
    /// </summary>
    public class CTestRooms
    {
        public readonly CPbxSimulator Pbx = new CPbxSimulator { AnswerDelay = 100 };
        public readonly List<CMediaRoom> Rooms;
        public readonly StringWriter Console = new StringWriter();

        public CTestRooms()
        {
            System.Console.SetOut(TextWriter.Synchronized(Console));
            Rooms = CMediaService.CreateRooms(Pbx);
        }

        public CMediaRoom Room(string number)
        {
            return Rooms.First(r => r._deviceNumber == number);
        }

        /// <summary>
        /// A room as an application holds it: with a session id, booked.
        /// </summary>
        public CMediaRoom Booked(string number)
        {
            CMediaRoom room = Room(number);
            room.GetNewId();
            room.IsDeviceBooked = true;
            return room;
        }
    }
}
