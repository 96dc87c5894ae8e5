/*
 * Tests how InteroperableService reads and decodes terminal replies, through ReadFrame fed by a
 * scripted serial read and through TCP transactions against a loopback listener. Frame turns
 * readable text into wire bytes, Reader replays them chunk by chunk, and TcpTransaction answers
 * the service's first connection that sends data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CoreRenvarexECR.Tests
{
    public class ReplyTests
    {
        private readonly InteroperableService service = new InteroperableService();

        /// <summary>The bytes of a frame written as text, '|' standing for the 0xFC separator.</summary>
        private static byte[] Frame(string text)
        {
            return Encoding.GetEncoding(28591).GetBytes(text.Replace('|', '\u00FC'));
        }

        /// <summary>A serial read that hands out the chunks in turn, then waits out each call.</summary>
        private static Func<byte[], int, int> Reader(params string[] chunks)
        {
            var queue = new Queue<string>(chunks);
            // The delegate gets the buffer and a wait in milliseconds; sleeping the whole wait
            // before returning 0 lets ReadFrame's deadlines run in real time.
            return (buffer, waitMs) =>
            {
                if (queue.Count == 0)
                {
                    Thread.Sleep(waitMs);
                    return 0;
                }
                byte[] chunk = Frame(queue.Dequeue());
                chunk.CopyTo(buffer, 0);
                return chunk.Length;
            };
        }

        /// <summary>doTCPIPTransaction against a listener that answers its request with these bytes.</summary>
        private string TcpTransaction(byte[] reply, out int stage)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        // The heartbeat's connection closes without data.
                        if (client.GetStream().Read(new byte[4096], 0, 4096) > 0)
                        {
                            client.GetStream().Write(reply, 0, reply.Length);
                            return;
                        }
                    }
                }
            });
            string response;
            stage = service.doTCPIPTransaction("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "1", 0, "s", out response);
            listener.Stop();
            return response;
        }

        [Fact]
        public void ReadFrameDropsBytesBeforeStxAndAfterLrc()
        {
            // The 'U' before STX is dropped, and after ETX only the next byte, '~' in the LRC
            // place, is kept while 'f' is discarded.
            byte[] frame = service.ReadFrame(Reader("U\x02|A", "|\x03~f"), 1000);

            Assert.Equal(Frame("\x02|A|\x03~"), frame);
        }

        [Fact]
        public void ReadFrameReturnsAnUnframedReplyAfterItsIdleGap()
        {
            service.UnframedIdleMs = 50;
            var clock = Stopwatch.StartNew();

            // A reply without STX comes back once no byte arrives for UnframedIdleMs, 50 ms here,
            // far inside the 10000 ms deadline, as the clock check shows.
            Assert.Equal(Frame("OK"), service.ReadFrame(Reader("OK"), 10000));
            Assert.True(clock.ElapsedMilliseconds < 2000);
        }

        [Fact]
        public void ReadFrameThrowsAtTheDeadlineWithoutACompleteFrame()
        {
            Assert.StartsWith("Incomplete response", Assert.Throws<TimeoutException>(() => service.ReadFrame(Reader("\x02|A"), 300)).Message);
            Assert.StartsWith("No response", Assert.Throws<TimeoutException>(() => service.ReadFrame(Reader(), 300)).Message);
        }

        [Fact]
        public void ReplyThatIsNoFrameStopsAtStageFour()
        {
            int stage;

            Assert.Equal("", TcpTransaction(Frame("HELLO"), out stage));
            Assert.Equal(4, stage);
        }

        [Fact]
        public void SocketReceiveRetriesAWouldBlockOnTheOpenSocket()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            service.sock.Connect((IPEndPoint)listener.LocalEndpoint);
            using (var terminal = listener.AcceptTcpClient())
            {
                // Non-blocking, a receive made before the terminal writes 200 ms later finds no
                // data, so socketReceive has to keep trying on the same socket to get both bytes.
                service.sock.Blocking = false;
                Task.Delay(200).ContinueWith(_ => terminal.GetStream().Write(Frame("OK"), 0, 2));
                byte[] reply;

                service.socketReceive(out reply);

                Assert.Equal(Frame("OK"), reply);
            }
            listener.Stop();
        }

        [Fact(Timeout = 150000)]
        public async Task SilentTerminalStopsAtStageFourAfterTheReceiveDeadline()
        {
            // The connections wait in the listen queue and get no reply.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;

            // The OS completes connections left in the listen queue without Accept, so only the
            // receive runs out; the Fact timeout bounds the wait.
            int stage = await Task.Run(() => { string response; return service.doTCPIPTransaction("127.0.0.1", port, "1", 0, "s", out response); });

            Assert.Equal(4, stage);
            listener.Stop();
        }

        [Fact]
        public void LongC2ReplyDecodesFromFieldFive()
        {
            int stage;
            string response = TcpTransaction(Frame("\x02|C2|00|x|y|A1|a|b|c|d|e|f|g|h|i|\x03L"), out stage);

            Assert.Equal(0, stage);
            // x and y do not appear; the response carries a through g followed by empty fields,
            // and h and i are left out.
            Assert.Equal(";0;a;b;c;d;e;f;g;;;;;;;;", response);
        }
    }
}
