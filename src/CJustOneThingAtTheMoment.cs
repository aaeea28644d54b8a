/*
 * Blocks a named operation from running again while it is already registered. Start adds the name
 * to a shared static list under a lock and refuses it while present, and Signal starts a
 * background thread that runs Remove, which sleeps for the timeout and then deletes the name under
 * the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using TWS_Logger;

namespace Telvirex.TWS.MediaService
{
    public class CJustOneThingAtTheMoment
    {
        public CJustOneThingAtTheMoment()
        {
        }
        /// <summary>
        /// This list is also the lock object for Start and Remove, so replacing it would split
        /// their locking.
        /// </summary>
        private static List<string> things = new List<string>();

        // retourner vrai si on peut y aller que ce n'est pas deja un en cours, faux sinon
        public static bool Start(string method, int timeout = 700)
        {
            bool OK = true;

            ClTrace.WriteLine("method=" + method);

            // lock en entree
            lock (things)
            {
                // Null or empty names are never registered, so Start returns true for them every
                // time.
                if (!string.IsNullOrEmpty(method) && things != null)
                {
                    if (things.Contains(method))
                    {
                        OK = false;
                    }
                    else
                    {
                        things.Add(method);

                        Signal(method, timeout);
                    }
                }
            }

            ClTrace.WriteLine("method=" + method + " - return " + OK);

            return OK;
        }

        public static void Signal(string method, int timeout)
        {
            ClTrace.WriteLine("method=" + method);

            Thread t = new Thread(Remove);
            t.IsBackground = true;
            // A background thread, so a pending release never keeps the process alive.
            t.Start(new Tuple<string, int>(method, timeout));
        }

        public static void Remove(object param)
        {
            if (param != null && param is Tuple<string, int>)
            {
                ClTrace.WriteLine("method={0} - wait {1} ms", ((Tuple<string, int>)param).Item1, ((Tuple<string, int>)param).Item2);
                Thread.Sleep(((Tuple<string, int>)param).Item2);

                // lock en entree
                lock (things)
                {
                    if (things.Contains(((Tuple<string, int>)param).Item1))
                    {
                        ClTrace.WriteLine("method={0} removed ", ((Tuple<string, int>)param).Item1);
                        things.Remove(((Tuple<string, int>)param).Item1);
                    }
                }
            }
        }
    }
}
