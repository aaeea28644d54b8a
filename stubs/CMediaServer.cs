/*
 * STAND-IN for the media server behind IGenericMediaControlInterface, which is not part of this
 * product. One instance serves one room and reports to it, on its own thread, what happens: a play
 * ends (PlaybackCompleted with its file) after the WAV's duration or at once on a stop, a record
 * writes a WAV of silence while it runs and ends with RecordStopped, in-band digits given to
 * SendDigits come as DTMF events. Mute, video and conference commands answer 0 and keep their
 * state. The room raises START_PLAY and START_RECORD itself, so they are not reported here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Logger;

namespace Telvirex.TWS.MediaService
{
    public class CMediaServer : IGenericMediaControlInterface
    {
        #region Members

        // a play or a record running on a connection
        private class CJob
        {
            public string ConnectionId;
            public string FileName;
            public bool StopByDTMF;
            public BinaryWriter Writer;
            public DateTime Start;
            public Timer Timer;
        }

        // 8 kHz, 16 bits, mono: 16 bytes a millisecond
        private const int BYTES_PER_MS = 16;
        private const int WAV_HEADER_SIZE = 44;

        private readonly IGenericMediaDeviceInterface _room;
        private readonly object _lock = new object();
        private readonly BlockingCollection<CGenericMediaDeviceEvent> _events = new BlockingCollection<CGenericMediaDeviceEvent>();
        private readonly Dictionary<string, CJob> _plays = new Dictionary<string, CJob>();
        private readonly Dictionary<string, CJob> _records = new Dictionary<string, CJob>();
        private bool _isCollectingDigits;
        private int _digitsTerm;
        private string _digits = string.Empty;
        private readonly Dictionary<string, string> _conferenceOfConnection = new Dictionary<string, string>();
        private readonly HashSet<string> _mutedMicrophones = new HashSet<string>();
        private readonly HashSet<string> _mutedSpeakers = new HashSet<string>();
        private readonly HashSet<string> _mutedReceivers = new HashSet<string>();
        private readonly HashSet<string> _videoConnections = new HashSet<string>();

        #endregion

        #region Constructors

        public CMediaServer(IGenericMediaDeviceInterface room)
        {
            _room = room;
            var thread = new Thread(DeliverEvents) { IsBackground = true, Name = "CMediaServer" };
            thread.Start();
        }

        #endregion

        #region Play

        public int PlayMedia(string connectionId, string fileName, int mediaFileType, bool stopByRecvDTMF)
        {
            int duration = GetWavDuration(fileName);
            ClTrace.WriteLine("CMediaServer->PlayMedia({0}, {1}, stopByDTMF={2}) - duration = {3}", connectionId, fileName, stopByRecvDTMF, duration);
            if (duration < 0)
                return duration;
            lock (_lock)
            {
                // a new play on the connection replaces the running one
                CJob old;
                if (_plays.TryGetValue(connectionId, out old))
                    old.Timer.Dispose();
                var play = new CJob { ConnectionId = connectionId, FileName = fileName, StopByDTMF = stopByRecvDTMF };
                play.Timer = new Timer(state => EndPlay(play), null, Timeout.Infinite, Timeout.Infinite);
                _plays[connectionId] = play;
                play.Timer.Change(duration, Timeout.Infinite);
            }
            return (int)TWSErrorCode.E_OK;
        }

        public int StopCurrentPlay(string connectionId)
        {
            ClTrace.WriteLine("CMediaServer->StopCurrentPlay({0})", connectionId);
            CJob play;
            lock (_lock)
            {
                if (_plays.TryGetValue(connectionId, out play))
                    EndPlay(play);
            }
            return (int)TWSErrorCode.E_OK;
        }

        private void EndPlay(CJob play)
        {
            lock (_lock)
            {
                CJob current;
                if (!_plays.TryGetValue(play.ConnectionId, out current) || current != play)
                    return;
                _plays.Remove(play.ConnectionId);
                play.Timer.Dispose();
                Report(new CGenericMediaDeviceEvent(EGenericVoiceEvent.PlaybackCompleted, play.FileName));
            }
        }

        /// <summary>
        /// The play time of a RIFF WAVE file in ms: its data size over its byte rate. A missing file
        /// gives E_FILENOTFOUND, any other file E_NOTVALIDTYPE.
        /// </summary>
        private static int GetWavDuration(string fileName)
        {
            if (!File.Exists(fileName))
                return (int)TWSErrorCode.E_FILENOTFOUND;
            using (var reader = new BinaryReader(File.OpenRead(fileName)))
            {
                byte[] head = reader.ReadBytes(12);
                if (head.Length < 12 || Encoding.ASCII.GetString(head, 0, 4) != "RIFF" || Encoding.ASCII.GetString(head, 8, 4) != "WAVE")
                    return (int)TWSErrorCode.E_NOTVALIDTYPE;
                int byteRate = 0;
                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    string chunkId = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    long chunkSize = reader.ReadUInt32();
                    if (chunkId == "data" && byteRate > 0)
                        return (int)(chunkSize * 1000 / byteRate);
                    if (chunkId == "fmt " && chunkSize >= 12)
                    {
                        reader.ReadBytes(8);
                        byteRate = reader.ReadInt32();
                        chunkSize -= 12;
                    }
                    reader.BaseStream.Seek(chunkSize + (chunkSize & 1), SeekOrigin.Current);
                }
            }
            return (int)TWSErrorCode.E_NOTVALIDTYPE;
        }

        #endregion

        #region Record

        public int Record(string connectionId, string fileName, int mediaFileType)
        {
            ClTrace.WriteLine("CMediaServer->Record({0}, {1})", connectionId, fileName);
            var record = new CJob { ConnectionId = connectionId, FileName = fileName, Start = DateTime.Now };
            try
            {
                record.Writer = new BinaryWriter(new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete));
            }
            catch (Exception e)
            {
                ClTrace.WriteLine("Exception CMediaServer->Record(): {0}", e.Message);
                return (int)TWSErrorCode.E_FAIL;
            }
            lock (_lock)
            {
                _records[connectionId] = record;
                WriteSilence(record);
                // the file is a whole WAV at any time, so it can be read while the record runs
                record.Timer = new Timer(state => WriteSilence(record), null, 500, 500);
            }
            return (int)TWSErrorCode.E_OK;
        }

        public int StopCurrentRecord(string connectionId)
        {
            ClTrace.WriteLine("CMediaServer->StopCurrentRecord({0})", connectionId);
            CJob record;
            lock (_lock)
            {
                if (_records.TryGetValue(connectionId, out record))
                {
                    record.Timer.Dispose();
                    WriteSilence(record);
                    record.Writer.Close();
                    _records.Remove(connectionId);
                    Report(new CGenericMediaDeviceEvent(EGenericVoiceEvent.RecordStopped, record.FileName));
                }
            }
            return (int)TWSErrorCode.E_OK;
        }

        /// <summary>
        /// Brings the file to the time the record has run: the header with the new sizes, then
        /// silence after what is written.
        /// </summary>
        private void WriteSilence(CJob record)
        {
            lock (_lock)
            {
                CJob current;
                if (!_records.TryGetValue(record.ConnectionId, out current) || current != record)
                    return;
                int dataSize = (int)(DateTime.Now - record.Start).TotalMilliseconds * BYTES_PER_MS;
                record.Writer.Seek(0, SeekOrigin.Begin);
                record.Writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                record.Writer.Write(WAV_HEADER_SIZE - 8 + dataSize);
                record.Writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                record.Writer.Write(16);
                record.Writer.Write((short)1);
                record.Writer.Write((short)1);
                record.Writer.Write(8000);
                record.Writer.Write(8000 * 2);
                record.Writer.Write((short)2);
                record.Writer.Write((short)16);
                record.Writer.Write(Encoding.ASCII.GetBytes("data"));
                record.Writer.Write(dataSize);
                record.Writer.Seek(0, SeekOrigin.End);
                record.Writer.Write(new byte[WAV_HEADER_SIZE + dataSize - record.Writer.BaseStream.Length]);
                record.Writer.Flush();
            }
        }

        #endregion

        #region Digits

        public int WaitForDTMFAsync(int term)
        {
            ClTrace.WriteLine("CMediaServer->WaitForDTMFAsync(term = {0})", term);
            lock (_lock)
            {
                _isCollectingDigits = true;
                _digitsTerm = term;
                _digits = string.Empty;
            }
            return (int)TWSErrorCode.E_OK;
        }

        public int StopGetDigits(string connectionId)
        {
            ClTrace.WriteLine("CMediaServer->StopGetDigits({0})", connectionId);
            _isCollectingDigits = false;
            return (int)TWSErrorCode.E_OK;
        }

        /// <summary>
        /// Digits heard in band on the room's call. Each ends the plays started with stop-on-DTMF
        /// and is reported as a DTMF event, except that a collection for term > 0 digits reports
        /// them together once it has them all. A collection for term -1 or -3 ends on '#', for
        /// -2 or -4 on '*'.
        /// </summary>
        public void SendDigits(string digits)
        {
            ClTrace.WriteLine("CMediaServer->SendDigits({0})", digits);
            lock (_lock)
            {
                foreach (char digit in digits)
                {
                    if (_isCollectingDigits && _digitsTerm > 0)
                    {
                        _digits += digit;
                        if (_digits.Length == _digitsTerm)
                        {
                            Report(new CGenericMediaDeviceEvent(true, EGenericMediaDeviceEventType.DTMF, _digits));
                            _isCollectingDigits = false;
                            _digits = string.Empty;
                        }
                    }
                    else
                    {
                        Report(new CGenericMediaDeviceEvent(true, EGenericMediaDeviceEventType.DTMF, digit.ToString()));
                        if (_isCollectingDigits && (digit == '#' && (_digitsTerm == -1 || _digitsTerm == -3) || digit == '*' && (_digitsTerm == -2 || _digitsTerm == -4)))
                            _isCollectingDigits = false;
                    }
                    foreach (CJob play in _plays.Values.Where(p => p.StopByDTMF).ToList())
                        EndPlay(play);
                }
            }
        }

        #endregion

        #region Connections

        public int MuteMicrophone(string conferenceId, bool mute)
        {
            return SetFlag(_mutedMicrophones, conferenceId, mute, "MuteMicrophone");
        }

        public int MuteSpeaker(string conferenceId, bool mute)
        {
            return SetFlag(_mutedSpeakers, conferenceId, mute, "MuteSpeaker");
        }

        public int MuteChannelReceiver(string connectionId, bool mute)
        {
            return SetFlag(_mutedReceivers, connectionId, mute, "MuteChannelReceiver");
        }

        public int AddVideoOnCall(string connectionId)
        {
            return SetFlag(_videoConnections, connectionId, true, "AddVideoOnCall");
        }

        public int StopVideoOnCall(string connectionId)
        {
            return SetFlag(_videoConnections, connectionId, false, "StopVideoOnCall");
        }

        private int SetFlag(HashSet<string> flags, string id, bool on, string command)
        {
            ClTrace.WriteLine("CMediaServer->{0}({1}, {2})", command, id, on);
            lock (_lock)
            {
                if (on)
                    flags.Add(id);
                else
                    flags.Remove(id);
            }
            return (int)TWSErrorCode.E_OK;
        }

        /// <summary>
        /// A connection is in one conference at a time. The room raises the conference events of a
        /// join itself, so none is reported here.
        /// </summary>
        public int JoinConferenceCall(string conferenceId, string connectionId)
        {
            ClTrace.WriteLine("CMediaServer->JoinConferenceCall({0}, {1})", conferenceId, connectionId);
            lock (_lock)
            {
                _conferenceOfConnection[connectionId] = conferenceId;
            }
            return (int)TWSErrorCode.E_OK;
        }

        public int DropConference(string conferenceId)
        {
            ClTrace.WriteLine("CMediaServer->DropConference({0})", conferenceId);
            lock (_lock)
            {
                foreach (string connectionId in _conferenceOfConnection.Where(c => c.Value == conferenceId).Select(c => c.Key).ToList())
                    _conferenceOfConnection.Remove(connectionId);
                _mutedMicrophones.Remove(conferenceId);
                _mutedSpeakers.Remove(conferenceId);
            }
            return (int)TWSErrorCode.E_OK;
        }

        #endregion

        #region Events

        private void Report(CGenericMediaDeviceEvent evt)
        {
            _events.Add(evt);
        }

        private void DeliverEvents()
        {
            foreach (CGenericMediaDeviceEvent evt in _events.GetConsumingEnumerable())
            {
                try
                {
                    _room.OnMediaDeviceEvent(evt);
                }
                catch (Exception e)
                {
                    ClTrace.WriteLine("Exception CMediaServer->DeliverEvents(): {0}", e.Message);
                }
            }
        }

        #endregion
    }
}
