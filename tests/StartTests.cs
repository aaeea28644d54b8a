/*
 * End-to-end test that starts MediaService.exe under mono with a copy of its shipped data file
 * rewritten to a free port, then waits for the ready line on its console. It then drives the
 * service two ways: through .NET Remoting proxies for the session service and the media rooms, and
 * by writing commands to its standard input. An async reader appends console output to a shared
 * StringBuilder under a lock, and most assertions poll that text or a proxy property with
 * WaitUntil. The finally block kills a still-running process, unregisters the client channel if it
 * was registered, and deletes the temporary data file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Telvirex.TWS.MediaService;
using TWS_Constants;
using Xunit;

namespace MediaService.Tests
{
    /// <summary>
    /// The start: MediaService.exe run as its users run it, called through .NET Remoting.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// Polls condition every 100 ms against the wall clock and returns false once timeout
        /// milliseconds have passed. The condition is checked before the deadline, so one that is
        /// already true returns true even with a zero timeout.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, int timeout)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused loopback port. The port is read and then
        /// released, so it is only known free at that moment.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void MediaServiceExePublishesTheRoomsAndPlaysTheNetworkFromItsConsole()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            int port = FreePort();
            // the shipped data file on a free port, beside it so that its data directory is found
            string dataFile = Path.Combine(dir, "MediaService.start-test.xml");
            // Only the exact text Port="9090" is replaced. If the file has no such text, the
            // service keeps its own port and the ready-line wait at the next check fails.
            File.WriteAllText(dataFile, File.ReadAllText(Path.Combine(dir, "MediaService.data.xml")).Replace("Port=\"9090\"", "Port=\"" + port + "\""));
            var psi = new ProcessStartInfo("mono", "MediaService.exe \"" + dataFile + "\"")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // Tells mono to map file paths case-insensitively and across slash styles.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            var output = new StringBuilder();
            // Reads under the same lock as the output handler, which runs on another thread.
            Func<string> text = () => { lock (output) { return output.ToString(); } };
            // Port 0 lets the client channel take any port, so the test needs no fixed one.
            TcpChannel channel = new TcpChannel(0);

            using (Process service = Process.Start(psi))
            {
                try
                {
                    // The handler is attached before BeginOutputReadLine so no early line is lost.
                    service.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
                    service.BeginOutputReadLine();
                    // Waits up to 20 s for a ready line naming six rooms and the chosen port. On
                    // failure, the output so far is the assertion message.
                    Assert.True(WaitUntil(() => text().Contains("MediaService ready: 6 rooms at tcp://127.0.0.1:" + port + "/"), 20000), text());

                    // Anchors the 12-second wait further down.
                    DateTime ready = DateTime.Now;
                    ChannelServices.RegisterChannel(channel, false);
                    string url = "tcp://127.0.0.1:" + port + "/";
                    var sessions = (CSessionService)Activator.GetObject(typeof(CSessionService), url + "Sessions");
                    // A room number the service does not publish yields an empty session id.
                    Assert.Equal("", sessions.GetNewSessionId("9999", "user-1", true));
                    string key = sessions.GetNewSessionId("2401", "user-1", true);
                    var room = (CMediaRoom)Activator.GetObject(typeof(CMediaRoom), url + "MediaRoom2401");
                    Assert.StartsWith("4-2401-", room.GetNewId());
                    room.IsDeviceBooked = true;
                    Assert.Equal(0, room.MakeCallWaitForEstablished("0612345678", 5000));
                    // the call's events go to the session's user
                    Assert.True(WaitUntil(() => text().Contains("to user user-1 (session " + key + ")"), 3000), text());
                    Assert.Equal(0, room.ClearConnectionActive());
                    Assert.True(WaitUntil(() => room.IsCurrentCCOFree, 5000));

                    // the accept filter is kept in the session: a call from another number is rejected
                    room.AcceptFrom = "0612345678";
                    Assert.Equal("0612345678", room.AcceptFrom);
                    service.StandardInput.WriteLine("call 0145678901 2401");
                    // Without Singleline, '.' never crosses a newline, so each match is one output
                    // line to this session that names the rejected caller. Exactly two such lines
                    // are required.
                    Assert.True(WaitUntil(() => Regex.Matches(text(), "to user user-1 \\(session " + key + "\\).*0145678901\\]").Count == 2, 5000), text());
                    Assert.True(room.IsCurrentCCOFree);
                    service.StandardInput.WriteLine("call 0612345678 2401");
                    // Delivering shows that the call from the accepted number got through.
                    Assert.True(WaitUntil(() => room.CCoState == ECCoState.Delivering, 5000));
                    Assert.Contains("from 0612345678 to 2401", text());
                    service.StandardInput.WriteLine("hangup 2401");

                    // the voice-mail room's own session: its script records the caller
                    string mailDir = Path.Combine(dir, "TWS_Data", "TWS_MailServer", "2101");
                    // Emptying the mailbox lets Assert.Single further down see only this test's
                    // message.
                    if (Directory.Exists(mailDir))
                    {
                        Directory.Delete(mailDir, true);
                    }
                    Assert.NotEqual("", sessions.GetNewSessionId("2101", "user-2", false));
                    var mail = (CMediaRoom)Activator.GetObject(typeof(CMediaRoom), url + "MediaRoom2101");
                    mail.IsDeviceBooked = true;
                    mail.SetDeviceScript(EScriptStartEvent.OnCIN, EScriptType.TWS_Script, "");
                    service.StandardInput.WriteLine("call 0612345678 2101");
                    Assert.True(WaitUntil(() => mail.CCoState == ECCoState.Delivering, 5000));
                    Assert.Equal(0, mail.AnswerCallQueued());
                    Assert.True(WaitUntil(() => mail.CurrentWork == EDeviceWorkType.RECORD, 5000), text());
                    // Records about one second before # ends it. At 8000 samples of 2 bytes, one
                    // second is 16000 bytes, the lower bound of the size check.
                    Thread.Sleep(1000);
                    service.StandardInput.WriteLine("dtmf 2101 #");
                    Assert.True(WaitUntil(() => mail.IsCurrentCCOFree && mail.CanStartScript, 8000), text());
                    // one message of about a second (8 kHz, 16 bits)
                    Assert.InRange(new FileInfo(Assert.Single(Directory.GetFiles(mailDir))).Length, 16000, 64000);

                    // a room first called after the lease manager's first poll is still published
                    Thread.Sleep(Math.Max(0, 12000 - (int)(DateTime.Now - ready).TotalMilliseconds));
                    // The sleep above tops the time since ready up to 12 s. If 7 s have passed, it
                    // sleeps 5 s; past 12 s, Math.Max gives 0.
                    Assert.StartsWith("4-2301-", ((CMediaRoom)Activator.GetObject(typeof(CMediaRoom), url + "MediaRoom2301")).GetNewId());

                    service.StandardInput.WriteLine("quit");
                    // quit must end the process within 15 s with exit code 0.
                    Assert.True(service.WaitForExit(15000));
                    Assert.Equal(0, service.ExitCode);
                }
                finally
                {
                    if (!service.HasExited)
                    {
                        service.Kill();
                    }
                    // If the ready-line assertion failed, the channel was never registered. This
                    // check keeps the test from unregistering a channel it never registered.
                    if (ChannelServices.GetChannel(channel.ChannelName) == channel)
                    {
                        ChannelServices.UnregisterChannel(channel);
                    }
                    // Runs even when an assertion fails, so no rewritten data file is left beside
                    // the service.
                    File.Delete(dataFile);
                }
            }
        }
    }
}
