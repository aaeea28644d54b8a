/*
 * Fans out events for each monitored device to every session registered on that device, and keeps
 * a short replay buffer. Each device maps to named FIFO queues, one of which is the special "***"
 * queue. EnQueueEvents appends an event to all of a device's queues and starts a background thread
 * that removes one item from "***" a second later, so "***" holds roughly the last second of
 * events. Register adds a session queue and, by default, seeds it with a copy of "***", so a
 * session that registers just after an event still receives it. Consumers poll DeQueueEvents per
 * session, and every method locks on the instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Telvirex.TWS.GenericClass;
using TWS_Logger;

namespace Telvirex.TWS.MediaService
{
    /// <summary>
    /// The trace lines cast each item to CGenericMediaDeviceEvent to log its event type.
    /// </summary>
    public class EventQueue<T>
    {
        /// <summary>
        /// <para> Use SessionID for GetRTMediaDevEvents in the same app</para>
        /// <para>Use "***" for GetRTMediaDevEvents outside the app (i.e. in a background thread)</para>
        /// </summary>
        Dictionary<string, Dictionary<string, Queue<T>>> _dicSessionEvtsList;
        /// <summary>
        /// Set by the constructor; no method here reads it.
        /// </summary>
        string _name;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">EvtList name</param>
        /// <param name="device">Monitored Device</param>
        public EventQueue(string name, string device)
        {
            this._name = name;
            if (_dicSessionEvtsList == null)
            {
                _dicSessionEvtsList = new Dictionary<string, Dictionary<string, Queue<T>>>();
            }
            // The device starts with only the "***" queue, so its events are buffered before any
            // session registers.
            Register(device, "***");
        }

        #region Private methods
        /// <summary>
        /// Sleeps outside the lock, then takes the lock to remove the oldest item from "***". Each
        /// enqueue starts one such thread, so each event leaves the buffer about a second after it
        /// arrived. Session queues are not touched.
        /// </summary>
        private void RemoveOldEvts(object device)
        {
            Thread.Sleep(1000);
            lock (this)
            {
                DeQueueEvents((string)device, "***");
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// EnQueue the events for all queued sessions.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="obj"></param>
        public void EnQueueEvents(string device, T obj)
        {
            lock (this)
            {
                if (!string.IsNullOrEmpty(device))
                {
                    if (_dicSessionEvtsList.ContainsKey(device))
                    {
                        // Recreates "***" if Unregister removed it, so the replay buffer always
                        // receives the event.
                        Register(device, "***");
                        // Every queue of the device gets the event, "***" included. Each session
                        // queue holds its own reference to the same object.
                        foreach (string k in _dicSessionEvtsList[device].Keys)
                        {
                            Queue<T> q = _dicSessionEvtsList[device][k];
                            q.Enqueue(obj);
                            CGenericMediaDeviceEvent evt = obj as CGenericMediaDeviceEvent;
                            ClTrace.WriteLine("EventQueue->EnQueueEvents([dev = {0}]) done count = {1} - key={2} - eventType={3}", device, _dicSessionEvtsList[device].Count, k, evt._eventType);
                        }
                        Thread t = new Thread(RemoveOldEvts) { IsBackground = true };
                        t.Start(device);
                    }
                    else
                    {
                        // For an unknown device, Register creates its dictionary with only "***",
                        // so the event goes to the replay queue alone, and its removal thread
                        // takes it out of "***" after one second as on the path above.
                        ClTrace.WriteLine("EventQueue->EnQueueEvents() dic don't containskey {0}", device);
                        Register(device, "***");
                        foreach (string k in _dicSessionEvtsList[device].Keys)
                        {
                            Queue<T> q = _dicSessionEvtsList[device][k];
                            q.Enqueue(obj);
                            CGenericMediaDeviceEvent evt = obj as CGenericMediaDeviceEvent;
                            ClTrace.WriteLine("EventQueue->EnQueueEvents() *** done count = {0} - key={1} - eventType={2}", _dicSessionEvtsList[device].Count, k, evt._eventType);
                        }
                        new Thread(RemoveOldEvts) { IsBackground = true }.Start(device);
                    }
                }
            }
        }
        /// <summary>
        /// Get event for specific session
        /// </summary>
        /// <param name="device"></param>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public T DeQueueEvents(string device, string sessionId)
        {
            // Returns default(T) when the device or session is empty or unknown, or when the queue
            // holds no events. A caller cannot tell these cases apart.
            T ret = default(T);
            lock (this)
            {
                if (!string.IsNullOrEmpty(device) && !string.IsNullOrEmpty(sessionId) && _dicSessionEvtsList.ContainsKey(device))
                {
                    if (_dicSessionEvtsList[device].ContainsKey(sessionId) && _dicSessionEvtsList[device][sessionId].Count > 0)
                    {
                        ret = _dicSessionEvtsList[device][sessionId].Dequeue();
                        CGenericMediaDeviceEvent evt = ret as CGenericMediaDeviceEvent;
                        ClTrace.WriteLine("EventQueue->DeQueueEvents() dic Dequeue(key = {1}) - eventType={2} and count = {0}", _dicSessionEvtsList[device][sessionId].Count, sessionId, evt._eventType);                        
                    }
                    else
                    {
                        ClTrace.WriteLine("EventQueue->DeQueueEvents() dic don't containskey {0} or count evts = 0", sessionId);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Register a new monitored session.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="sessionId"></param>
        public int Register(string device, string sessionId)
        {
            // By default, a new session queue starts with a copy of the current "***" buffer.
            return Register(device, sessionId, true);
        }
        /// <summary>
        /// Returns the number of queues now held for the device, "***" included, or -1 when device
        /// or sessionId is null or empty. Example: registering "s1" on a device that has only "***"
        /// returns 2. Registering "s1" again adds nothing, leaves its queue as it is, and still
        /// returns 2.
        /// </summary>
        public int Register(string device, string sessionId, bool getPreviousEvts)
        {
            int ret = -1;
            lock (this)
            {
                if (!string.IsNullOrEmpty(device) && !string.IsNullOrEmpty(sessionId))
                {                    
                    if (!_dicSessionEvtsList.ContainsKey(device))
                    {
                        _dicSessionEvtsList.Add(device, new Dictionary<string, Queue<T>>());
                    }

                    if (!_dicSessionEvtsList[device].ContainsKey("***"))
                    {
                        _dicSessionEvtsList[device].Add("***", new Queue<T>());
                    }

                    if (!_dicSessionEvtsList[device].ContainsKey(sessionId))
                    {
                        _dicSessionEvtsList[device].Add(sessionId, new Queue<T>());

                        // Only a newly added session gets the replay. Count takes the same lock
                        // again, which Monitor allows on the thread that already owns it. ToArray
                        // copies without dequeuing, so "***" keeps its events for later sessions
                        // and for the timed removal.
                        if (getPreviousEvts && sessionId != "***" && Count(device, "***") > 0)
                        {
                            T[] evts = _dicSessionEvtsList[device]["***"].ToArray();
                            for (int t = 0; t < evts.Length; t++)
                            {
                                _dicSessionEvtsList[device][sessionId].Enqueue(evts[t]);
                            }
                        }
                    }

                    ret = _dicSessionEvtsList[device].Count;
                    ClTrace.WriteLine("EventQueue->Register() count method connected = {0} - sessionId = {1}", ret, sessionId);
                }
            }
            return ret;
        }
        /// <summary>
        /// Remove monitored session.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="sessionId"></param>
        public void Unregister(string device, string sessionId)
        {
            // Removes the session's queue along with any events still in it. The device entry
            // stays, and so does its "***" queue unless sessionId is "***" itself.
            int rem = 0;
            lock (this)
            {
                if (!string.IsNullOrEmpty(device) && !string.IsNullOrEmpty(sessionId))
                {
                    if (_dicSessionEvtsList.ContainsKey(device))
                    {
                        if (_dicSessionEvtsList[device].ContainsKey(sessionId))
                        {
                            _dicSessionEvtsList[device].Remove(sessionId);
                        }
                        rem = _dicSessionEvtsList[device].Count;
                    }
                    ClTrace.WriteLine("EventQueue->Register() count method connected = {0} - sessionId = {1}", rem, sessionId);
                }
            }
        }
        /// <summary>
        /// Get evt count for a specific sessionId.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public int Count(string device, string sessionId)
        {
            // Returns 0 for empty arguments and for an unknown device or session, just as for an
            // empty queue.
            int ret = 0;
            lock (this)
            {
                if (!string.IsNullOrEmpty(device) && !string.IsNullOrEmpty(sessionId))
                {
                    if (_dicSessionEvtsList.ContainsKey(device) && _dicSessionEvtsList[device].ContainsKey(sessionId))
                    {
                        ret = _dicSessionEvtsList[device][sessionId].Count;
                    }
                    ClTrace.WriteLine("EventQueue->Count() count evts queued = {0} - sessionId = {1}", ret, sessionId);
                }
            }
            return ret;
        }
        /// <summary>
        /// Drops every device and queue, "***" included. Removal threads still sleeping from
        /// earlier enqueues then find no device and remove nothing.
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                _dicSessionEvtsList.Clear();
            }
        }
        #endregion
    }
}
