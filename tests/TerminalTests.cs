/*
 * Integration tests that drive InteroperableService against a Python terminal stub serving a
 * serial port named COM7 and a TCP port. TerminalFixture starts the stub once for the class in a
 * fresh temporary folder made the working folder, waits until both channels report ready, and on
 * disposal stops it and restores the folder. Each test uses its own service instance and checks
 * return codes, LastError text and the reply strings the stub sends back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CoreRenvarexECR.Tests
{
    /// <summary>
    /// Runs stubs/terminal.py in a folder of its own, which becomes the working folder, since
    /// Mono opens "COM7" as a path relative to it.
    /// </summary>
    public sealed class TerminalFixture : IDisposable
    {
        /// <summary>
        /// Picked before the stub starts, so the same number is passed to the stub and read by the
        /// tests.
        /// </summary>
        public readonly int TcpPort = FreeTcpPort();
        private readonly string previousFolder = Environment.CurrentDirectory;
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Process terminal;

        public TerminalFixture()
        {
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            // The script is found relative to the test binaries, four folders up, because the
            // working folder was just moved to the temporary one.
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/terminal.py"));
            terminal = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --com COM7 --tcp " + TcpPort)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // One line for each channel once it is ready.
            terminal.StandardOutput.ReadLine();
            terminal.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Binding to port 0 lets the OS hand out a port, which is released before returning;
        /// TcpLinkReachesOnlyAListeningTerminal uses this for a port with no listener.
        /// </summary>
        public static int FreeTcpPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            terminal.Kill();
            terminal.WaitForExit();
            // The working folder is put back before the folder and everything the stub created in
            // it are deleted.
            Environment.CurrentDirectory = previousFolder;
            Directory.Delete(folder, true);
        }
    }

    public class TerminalTests : IClassFixture<TerminalFixture>
    {
        private readonly TerminalFixture terminal;
        private readonly InteroperableService service = new InteroperableService();

        public TerminalTests(TerminalFixture terminal)
        {
            this.terminal = terminal;
        }

        [Fact]
        public void GetQualcommPortsListsRegistryPortsWithoutDirectionMarks()
        {
            var ports = service.GetQualcommPorts();

            Assert.Equal(2, ports.Count);
            Assert.Contains(@"\Device\USBSER000 (COM7)", ports);
            Assert.Contains(@"\Device\Serial0 (COM3)", ports);
        }

        [Fact]
        public void ComPortOpensStaysOpenAndCloses()
        {
            // doCOMConnection returns 0 for a successful open but leaves the port closed, whereas
            // doCOMStatusConnection keeps it open until doCOMDisconnection.
            Assert.Equal(0, service.doCOMConnection(7, "9600", "None", 8, 1));
            Assert.False(service.checkComConn());

            Assert.Equal(0, service.doCOMStatusConnection(7, "9600", "None", 8, 1));
            Assert.True(service.checkComConn());
            Assert.Equal(0, service.doCOMDisconnection());
            Assert.False(service.checkComConn());
        }

        [Fact]
        public void ComOpenFailuresReturnOneWithTheReason()
        {
            service.OpenRetryCount = 1;

            // With OpenRetryCount at 1, both failures return 1; LastError names the port for COM99
            // and reports invalid settings for the parity 'Bogus'.
            Assert.Equal(1, service.doCOMConnection(99, "9600", "None", 8, 1));
            Assert.Contains("COM99", service.LastError);
            Assert.Equal(1, service.doCOMConnection(7, "9600", "Bogus", 8, 1));
            Assert.StartsWith("Invalid COM settings", service.LastError);
        }

        [Fact]
        public void ComTransactionDecodesTheTerminalsReply()
        {
            string signature = service.ComputeSha256Hash("100;840");
            string response;

            // Type 0 with the SHA-256 of the data as signature; the decoded reply shows the 0xFC
            // separators as ';' and echoes type, 00, both data fields and the signature.
            Assert.Equal(0, service.doCOMTransaction(7, "9600", "None", 8, 1, "100;840", 0, signature, out response));
            Assert.StartsWith("\x02;0;00;100;840;" + signature + ";\x03", response);
        }

        [Fact]
        public void ComTransactionOfUnknownTypeStopsAtPack()
        {
            string response;

            // Type 50 makes pack() build no ETX, so the transaction ends with stage 2 and
            // LastError gives the reason.
            Assert.Equal(2, service.doCOMTransaction(7, "9600", "None", 8, 1, "100", 50, "s", out response));
            Assert.Contains("pack() produced no ETX", service.LastError);
        }

        [Fact]
        public void TcpLinkReachesOnlyAListeningTerminal()
        {
            // The heartbeat is true only where the stub listens; a port just released by
            // FreeTcpPort has nothing to connect to.
            Assert.True(service.doTCPIPHeartBeatCheck("127.0.0.1", terminal.TcpPort));
            Assert.False(service.doTCPIPHeartBeatCheck("127.0.0.1", TerminalFixture.FreeTcpPort()));

            Assert.Equal(0, service.doTCPIPConnection("127.0.0.1", terminal.TcpPort));
            // Unlike the heartbeat, doTCPIPConnection leaves sock connected until
            // doTCPIPDisconnection.
            Assert.True(service.sock.Connected);
            Assert.Equal(0, service.doTCPIPDisconnection());
        }

        [Fact]
        public void TcpTransactionDecodesTheTerminalsReply()
        {
            string response;

            Assert.Equal(0, service.doTCPIPTransaction("127.0.0.1", terminal.TcpPort, "500", 11, "s", out response));
            Assert.StartsWith("\x02;11;00;500;s;\x03", response);
            // The LRC of this request is zero, and it is sent all the same.
            Assert.Equal(0, service.doTCPIPTransaction("127.0.0.1", terminal.TcpPort, "55", 11, "s", out response));
            Assert.StartsWith("\x02;11;00;55;s;\x03", response);
        }
    }
}
