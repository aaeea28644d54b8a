using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Text;
using System.Threading;
using Telvirex.TWS.MediaService;
using TWS_Constants;
using Xunit;

namespace MediaService.Tests
{
    /// <summary>
    /// The start (job 23): MediaService.exe run as its users run it, called through .NET Remoting.
    /// </summary>
    public class StartTests
    {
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

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void Job23_MediaServiceExePublishesTheRoomsAndPlaysTheNetworkFromItsConsole()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            int port = FreePort();
            // the shipped data file on a free port, beside it so that its data directory is found
            string dataFile = Path.Combine(dir, "MediaService.start-test.xml");
            File.WriteAllText(dataFile, File.ReadAllText(Path.Combine(dir, "MediaService.data.xml")).Replace("Port=\"9090\"", "Port=\"" + port + "\""));
            var psi = new ProcessStartInfo("mono", "MediaService.exe \"" + dataFile + "\"")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            var output = new StringBuilder();
            Func<string> text = () => { lock (output) { return output.ToString(); } };
            TcpChannel channel = new TcpChannel(0);

            using (Process service = Process.Start(psi))
            {
                try
                {
                    service.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
                    service.BeginOutputReadLine();
                    Assert.True(WaitUntil(() => text().Contains("MediaService ready: 6 rooms at tcp://127.0.0.1:" + port + "/"), 20000), text());

                    ChannelServices.RegisterChannel(channel, false);
                    var room = (CMediaRoom)Activator.GetObject(typeof(CMediaRoom), "tcp://127.0.0.1:" + port + "/MediaRoom2401");
                    Assert.StartsWith("4-2401-", room.GetNewId());
                    room.IsDeviceBooked = true;
                    room.StartDeviceMonitorEvent("start-user");
                    Assert.Equal(0, room.MakeCallWaitForEstablished("0612345678", 5000));
                    Assert.True(WaitUntil(() => text().Contains("to user start-user"), 3000), text());
                    Assert.Equal(0, room.ClearConnectionActive());
                    Assert.True(WaitUntil(() => room.IsCurrentCCOFree, 5000));

                    service.StandardInput.WriteLine("call 0145678901 2401");
                    Assert.True(WaitUntil(() => room.CCoState == ECCoState.Delivering, 5000));
                    Assert.Contains("from 0145678901 to 2401", text());

                    service.StandardInput.WriteLine("quit");
                    Assert.True(service.WaitForExit(15000));
                    Assert.Equal(0, service.ExitCode);
                }
                finally
                {
                    if (!service.HasExited)
                    {
                        service.Kill();
                    }
                    if (ChannelServices.GetChannel(channel.ChannelName) == channel)
                    {
                        ChannelServices.UnregisterChannel(channel);
                    }
                    File.Delete(dataFile);
                }
            }
        }
    }
}
