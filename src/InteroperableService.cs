/*
 * Handles a payment terminal link over a COM port or TCP, and includes the helpers that find ports
 * and format replies. A transaction packs the request with the native ECR.dll pack(), trims it to
 * an STX..ETX+LRC frame, sends it and reads one framed reply. BuildResponse then turns that reply
 * into a semicolon-joined string and translates its second field. The COM methods share the
 * `serial` field and take the static ComLock, so only one COM operation runs at a time across all
 * instances. A static per-port close-time table lets a reopen of the same port wait for the settle
 * delay. The TCP methods share the `sock` field; each one closes it and creates a new socket
 * before connecting.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
namespace CoreRenvarexECR
{
    /// <summary>
    /// The COM state (ComLock, LastPortCloseUtc, transaflag) is static and shared by every
    /// instance. The open port, the socket and the diagnostic properties belong to each instance.
    /// </summary>
    public class InteroperableService
    {
        /// <summary>
        /// Native packer. It writes the encoded request into szEcrBuffer, which must be large
        /// enough for it. BuildRequestFrame later cuts that buffer at the first 0xFC 0x03 pair, so
        /// pack() must produce that pair.
        /// </summary>
        [DllImport("ECR.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void pack([MarshalAs(UnmanagedType.LPStr)] string inputReqData,
            int transactionType,
            [MarshalAs(UnmanagedType.LPStr)] string szSignature,
            byte[] szEcrBuffer);

        [DllImport("ECR.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void parse(byte[] respData, byte[] szRespFields);

        private byte[] terminalResponse = new byte[500];
        /// <summary>
        /// These framing bytes start and end a frame in both directions. ReadFrame searches for
        /// them in the reply, and BuildRequestFrame locates ETX in the packed request.
        /// </summary>
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        /// <summary>
        /// Each TCP method replaces this socket with a new one. A caller holding the old reference
        /// would see it closed.
        /// </summary>
        public Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        /// <summary>
        /// OpenPort replaces this placeholder, and ClosePort disposes whatever it currently holds.
        /// After a close or a failed open, it may reference a disposed or unopened port.
        /// </summary>
        public SerialPort serial = new SerialPort();
        /// <summary>
        /// doCOMTransaction sets this inside ComLock and clears it in its finally block.
        /// doCOMConnection reads it before taking the lock, so a probe made during a transaction
        /// returns 0 at once instead of waiting.
        /// </summary>
        public static bool transaflag = false;

        /// <summary>
        /// This lock is static, so two instances cannot drive COM ports at the same time. The open,
        /// transaction, status and disconnect paths all take it.
        /// </summary>
        private static readonly object ComLock = new object();
        /// <summary>
        /// Maps a port name to the UTC time ClosePort last closed an open port. Lookups ignore
        /// case, so "com3" and "COM3" share one entry. Every access locks on the dictionary itself,
        /// because WaitForPortSettle reads it outside ComLock's scope of use.
        /// </summary>
        private static readonly Dictionary<string, DateTime> LastPortCloseUtc =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Minimum time between closing a COM port and opening it again.
        /// </summary>
        public int PortSettleDelayMs { get; set; } = 500;
        /// <summary>SerialPort.Open() attempts before reporting a connection failure.</summary>
        public int OpenRetryCount { get; set; } = 3;
        /// <summary>Time one Open() may take before that attempt is given up.</summary>
        public int OpenTimeoutMs { get; set; } = 10000;
        /// <summary>Time a single write may block before it is abandoned.</summary>
        public int WriteTimeoutMs { get; set; } = 5000;

        /// <summary>
        /// Whether DTR is asserted on opened ports; off by default.
        /// </summary>
        public bool DtrEnable { get; set; } = false;
        /// <summary>See <see cref="DtrEnable"/>.</summary>
        public bool RtsEnable { get; set; } = false;

        /// <summary>Wall-clock time of the most recent COM transaction, for caller diagnostics.</summary>
        public long LastTransactionMs { get; private set; } = 0;

        /// <summary>
        /// Timeout of the WMI port enumeration.
        /// </summary>
        public static int DiscoveryTimeoutMs { get; set; } = 10000;

        /// <summary>
        /// How long to wait for more bytes once the ETX has been received but the LRC has not.
        /// </summary>
        public int LrcWaitMs { get; set; } = 200;
        /// <summary>Idle gap that ends a response once bytes have arrived but no STX was seen.</summary>
        public int UnframedIdleMs { get; set; } = 500;
        /// <summary>Idle gap that ends a response once an STX was seen but no ETX yet.</summary>
        public int IncompleteFrameIdleMs { get; set; } = 3000;

        /// <summary>Text of the last COM failure, so callers can log more than a bare integer code.</summary>
        public string LastError { get; private set; } = "";
        /// <summary>Raw response bytes of the last transaction, hex-encoded (for diagnostics only).</summary>
        public string LastRawResponseHex { get; private set; } = "";

        /// <summary>
        /// IsOpen can be read on a port that was already disposed. The catch turns any exception
        /// from that check into false, so the method reports "not connected" instead of throwing.
        /// </summary>
        public bool checkComConn()
        {
            try
            {
                return serial != null && serial.IsOpen;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Matches the left-to-right and right-to-left marks, the embedding and override controls
        /// U+202A..U+202E, and the isolate controls U+2066..U+2069. Device names can carry these
        /// marks, and they would stop the COM patterns from matching.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex DirectionMarks =
            new System.Text.RegularExpressions.Regex(@"[\u200E\u200F\u202A-\u202E\u2066-\u2069]");
        /// <summary>
        /// The first group captures only the digits. For "Device (com7)", ComNumberFromName gets 7,
        /// because the match ignores case.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ComInName =
            new System.Text.RegularExpressions.Regex(@"\(COM(\d+)\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Strips Unicode direction marks from a device name and trims it.
        /// </summary>
        public static string CleanDeviceName(string name)
        {
            // Null becomes an empty string, so callers can feed a raw WMI or registry value
            // straight into the regex matches without a null check.
            return name == null ? "" : DirectionMarks.Replace(name, "").Trim();
        }

        /// <summary>The COM number embedded in a device name such as "USB Serial Device (COM234)", or 0.</summary>
        public static int ComNumberFromName(string name)
        {
            // Only the first "(COMn)" in the name is used.
            var m = ComInName.Match(CleanDeviceName(name));
            int n;
            // Returns 0 when there is no match, or when the digits overflow int and TryParse
            // fails. Callers treat 0 as "no COM number".
            return m.Success && int.TryParse(m.Groups[1].Value, out n) ? n : 0;
        }

        /// <summary>
        /// Every serial port named in the registry SERIALCOMM map (HKLM\HARDWARE\DEVICEMAP).
        /// Key = COM name, value = registry value name (may be empty). Values that are not
        /// of the form COMn are skipped.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetRegistryComPorts()
        {
            var names = new List<KeyValuePair<string, string>>();
            try
            {
                // A missing key yields null and no exception. The names list then stays empty,
                // which triggers the fallback below.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM"))
                {
                    if (key != null)
                    {
                        foreach (var valueName in key.GetValueNames())
                        {
                            var port = CleanDeviceName(Convert.ToString(key.GetValue(valueName)));
                            // The cleaned value must be exactly COM plus digits. The stored key is
                            // upper-cased, which keeps later Substring(3) parsing and comparisons
                            // uniform.
                            if (System.Text.RegularExpressions.Regex.IsMatch(port, "^COM\\d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                                names.Add(new KeyValuePair<string, string>(port.ToUpperInvariant(), valueName));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("Reading SERIALCOMM failed: {Message}", ex.Message);
            }
            // The fallback runs only when the registry step produced nothing, whether because the
            // key was missing, an error occurred or no value matched.
            if (names.Count == 0)
            {
                // Fallback when the registry yields no ports.
                try
                {
                    foreach (string port in SerialPort.GetPortNames())
                    {
                        // This pattern is anchored only at the start. For a port name with
                        // trailing characters, only the "COMn" prefix is kept. The registry value
                        // name is empty in this branch.
                        var m = System.Text.RegularExpressions.Regex.Match(port, "^COM\\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (m.Success) names.Add(new KeyValuePair<string, string>(m.Value.ToUpperInvariant(), ""));
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error("SerialPort.GetPortNames failed: {Message}", ex.Message);
                }
            }
            return names;
        }

        /// <summary>
        /// Lists device names that contain "(COMn)", first from WMI Plug and Play entities and then
        /// from registry ports that WMI did not report. Each COM number appears at most once. A WMI
        /// failure is logged, and the registry results are still returned.
        /// </summary>
        public List<string> GetQualcommPorts()
        {
            var data = new List<string>();
            var wmiNumbers = new HashSet<int>();
            int fromWmi;

            try
            {
                EnumerationOptions enumOptions = new EnumerationOptions
                {
                    Timeout = TimeSpan.FromMilliseconds(DiscoveryTimeoutMs),
                };
                // The query is a LIKE filter on the display name. Entities whose names do not
                // contain "(COM" never reach the loop. EnumerationOptions.Timeout bounds each step
                // of the enumeration by DiscoveryTimeoutMs.
                using (var searcher = new ManagementObjectSearcher(new ManagementScope(@"root\cimv2"), new ObjectQuery("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"), enumOptions))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var name = CleanDeviceName(obj["Name"]?.ToString());
                        int number = ComNumberFromName(name);
                        // HashSet.Add returns false for a number already seen. A second WMI entity
                        // naming, say, COM5 is dropped, and so is a registry COM5 later.
                        if (number > 0 && wmiNumbers.Add(number))
                        {
                            data.Add(name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("GetQualcommPorts: WMI query failed: {Message}", ex.Message);
                Console.WriteLine("Error: " + ex.Message);
            }

            // Add ports found in the registry that WMI did not report.
            fromWmi = data.Count;
            // GetRegistryComPorts guarantees keys of the form COMn, so Substring(3) leaves only
            // digits to parse. A registry entry "COM9" with value name "\Device\Serial0" becomes
            // "\Device\Serial0 (COM9)". An entry with an empty value name becomes "Serial port
            // (COM9)".
            foreach (var r in GetRegistryComPorts())
            {
                int number = int.Parse(r.Key.Substring(3));
                if (wmiNumbers.Add(number))
                    data.Add((r.Value.Length > 0 ? r.Value : "Serial port") + " (" + r.Key + ")");
            }
            Serilog.Log.Information("GetQualcommPorts: {Count} port(s), {WmiCount} from WMI, {RegistryCount} from the registry: {Ports}",
                data.Count, fromWmi, data.Count - fromWmi, string.Join(", ", data));
            return data;
        }

        /// <summary>
        /// Builds an unopened port. A malformed baud string makes int.Parse throw FormatException,
        /// and an unknown parity name makes Enum.Parse throw ArgumentException. OpenPort catches
        /// both and reports them as invalid settings, with no retry.
        /// </summary>
        private SerialPort CreatePort(int port, string baudRateCom, string parityCom,
                                      int dataBitsCom, int stopBitsCom)
        {
            // stopBitsCom goes through ToString so that Enum.Parse reads it as the numeric enum
            // value, so 1 maps to StopBits.One. Parity accepts a name such as "None" or a numeric
            // string.
            return new SerialPort("COM" + port.ToString(), int.Parse(baudRateCom),
                                  (Parity)Enum.Parse(typeof(Parity), parityCom),
                                  dataBitsCom,
                                  (StopBits)Enum.Parse(typeof(StopBits), stopBitsCom.ToString()))
            {
                // ReadTimeout here is only an initial value. SetReadTimeout and the read delegate
                // in serialReceive overwrite it during a transaction.
                Handshake = Handshake.None,
                DtrEnable = DtrEnable,
                RtsEnable = RtsEnable,
                ReadBufferSize = 65536,
                ReadTimeout = 2500,
                WriteTimeout = WriteTimeoutMs,
            };
        }

        /// <summary>
        /// Waits out the settle delay since this process last closed the same port.
        /// </summary>
        private void WaitForPortSettle(string portName)
        {
            DateTime lastClose;
            // Only the lookup is locked. The sleep happens outside the lock, so other ports' close
            // records stay available to other threads.
            lock (LastPortCloseUtc)
            {
                if (!LastPortCloseUtc.TryGetValue(portName, out lastClose))
                    return;
            }
            // Worked example: with PortSettleDelayMs 500 and the port closed 200 ms ago, remaining
            // is 300 and the thread sleeps 300 ms. If the port closed 700 ms ago, remaining is
            // -200 and there is no wait.
            int remaining = PortSettleDelayMs - (int)(DateTime.UtcNow - lastClose).TotalMilliseconds;
            if (remaining > 0)
            {
                Serilog.Log.Debug("Waiting {Delay} ms for {Port} to be released by Windows", remaining, portName);
                Thread.Sleep(remaining);
            }
        }

        /// <summary>
        /// Opens the port, retrying through the settle delay. Returns true on
        /// success. On failure <see cref="LastError"/> holds a specific message.
        /// </summary>
        private bool OpenPort(int port, string baudRateCom, string parityCom,
                              int dataBitsCom, int stopBitsCom)
        {
            string portName = "COM" + port.ToString();
            // Closes and disposes any port held from an earlier call, and records its close time.
            // That way the WaitForPortSettle call below also covers a reopen of the same port.
            ClosePort();

            // A retry count of zero or less still makes one attempt.
            int attempts = Math.Max(1, OpenRetryCount);
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                WaitForPortSettle(portName);
                try
                {
                    serial = CreatePort(port, baudRateCom, parityCom, dataBitsCom, stopBitsCom);
                    // A timed-out open is not retried. The driver is treated as hung, so another
                    // attempt would only block for the same time again.
                    if (!OpenWithTimeout(serial))
                    {
                        LastError = portName + " did not open within " + OpenTimeoutMs
                            + " ms. The terminal's USB driver is not responding - unplug and reconnect "
                            + "the terminal, then check its COM number in Device Manager.";
                        Serilog.Log.Error(LastError);
                        // The abandoned port object still belongs to the background open thread,
                        // which closes it if Open() finishes late. Replacing `serial` with a fresh
                        // unopened port keeps ClosePort and later calls away from it.
                        serial = new SerialPort();
                        return false;
                    }
                    // Drain stale bytes from a previous exchange.
                    serial.DiscardInBuffer();
                    // Both buffers are flushed once the port opens. doCOMTransaction flushes them
                    // again just before writing.
                    serial.DiscardOutBuffer();
                    Serilog.Log.Information("{Port} opened (attempt {Attempt}/{Max}, DTR={Dtr}, RTS={Rts})",
                        portName, attempt, attempts, DtrEnable, RtsEnable);
                    return true;
                }
                catch (Exception e) when (e is UnauthorizedAccessException || e is System.IO.IOException)
                {
                    // Access-denied and I/O errors count as transient, for example a port still
                    // held by another process. This path records the error and closes the port. It
                    // sleeps before the next attempt, and that attempt also passes through
                    // WaitForPortSettle.
                    LastError = "Could not open " + portName + " (attempt " + attempt + "/" + attempts + "): "
                                + e.GetType().Name + ": " + e.Message;
                    Serilog.Log.Warning(LastError);
                    ClosePort();
                    // No sleep follows the last attempt. The loop ends and the method returns
                    // false, and LastError keeps the message from that attempt.
                    if (attempt < attempts) Thread.Sleep(PortSettleDelayMs);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidOperationException)
                {
                    // Bad settings fail the same way on every attempt, so this path returns at
                    // once without retrying.
                    LastError = "Invalid COM settings for " + portName + ": " + e.Message;
                    Serilog.Log.Error(LastError);
                    ClosePort();
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs Open() on a separate thread and waits at most OpenTimeoutMs for it, with a floor of
        /// 1000 ms. It returns false only when the open is still running after that wait. An
        /// exception thrown by Open() is rethrown here, so OpenPort's catch clauses handle it as if
        /// Open() had been called directly.
        /// </summary>
        private bool OpenWithTimeout(SerialPort port)
        {
            Exception error = null;
            bool abandoned = false;
            object gate = new object();
            // The lambda writes `error` and reads `abandoned`. Both are captured locals shared
            // with the caller, and `gate` orders the final handoff between the two threads.
            var thread = new Thread(() =>
            {
                try { port.Open(); }
                catch (Exception e) { error = e; }
                // The opener thread checks `abandoned` under the same lock the caller uses to set
                // it. So exactly one side ends up owning the port: the caller, if the open
                // finished first, or this thread, which then closes it.
                lock (gate)
                {
                    if (abandoned)
                    {
                        // The caller moved on, so the late-opened port is closed here.
                        try { port.Close(); port.Dispose(); } catch { }
                        Serilog.Log.Warning("Abandoned Open() on {Port} finished late; port closed.", port.PortName);
                    }
                }
            });
            // Background, so a wedged driver cannot hold the process open past a normal shutdown.
            thread.IsBackground = true;
            thread.Name = "ECR COM open " + port.PortName;
            thread.Start();
            // If Join times out but the thread finishes before the lock is taken, IsAlive is
            // false. The method then falls through and treats the open as finished, returning true
            // or rethrowing.
            if (!thread.Join(Math.Max(1000, OpenTimeoutMs)))
                lock (gate) { if (thread.IsAlive) { abandoned = true; return false; } }
            // Capture(...).Throw() rethrows the opener thread's exception with its original stack
            // trace. The exception keeps its own type, so the type filters in OpenPort still match
            // it.
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return true;
        }

        /// <summary>
        /// Works on a local copy of `serial`, so the field can be replaced while this runs without
        /// affecting it. The field keeps pointing at the disposed port afterward.
        /// </summary>
        private void ClosePort()
        {
            SerialPort port = serial;
            if (port == null) return;
            try
            {
                // The close time is recorded only for a port that was actually open. A port that
                // never opened does not force a settle delay on the next attempt.
                if (port.IsOpen)
                {
                    port.Close();
                    lock (LastPortCloseUtc) { LastPortCloseUtc[port.PortName] = DateTime.UtcNow; }
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Warning("Error closing {Port}: {Message}", port.PortName, e.Message);
            }
            finally
            {
                // Dispose runs even if Close threw, and any error from Dispose is swallowed, so
                // ClosePort never throws.
                try { port.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Probes one COM port with the same open settings a transaction uses. Returns
        /// 0 on success (port opened) or 1 on failure.
        /// </summary>
        public int doCOMConnection(int port, string baudRateCom, string parityCom,
                                   int dataBitsCom, int stopBitsCom)
        {
            // A nonzero transaflag means a transaction currently holds the port. The probe then
            // reports success without touching it.
            if (transaflag) return 0;
            lock (ComLock)
            {
                LastError = "";
                int status = 1;
                if (OpenPort(port, baudRateCom, parityCom, dataBitsCom, stopBitsCom))
                    status = 0;
                // Closing always follows the probe, including after a failed open, because
                // OpenPort may have left a created port in `serial`. The return value is 0 or 1 as
                // documented, with LastError set on failure.
                ClosePort();
                return status;
            }
        }

        /// <summary>
        /// Opens the port and leaves it open. Returns 0 on success or 1 on failure.
        /// The caller is responsible for pairing this with doCOMDisconnection.
        /// </summary>
        public int doCOMStatusConnection(int port, string baudRateCom, string parityCom,
                                         int dataBitsCom, int stopBitsCom)
        {
            lock (ComLock)
            {
                // The port stays open in `serial` after this returns. Any later OpenPort call,
                // including the one in doCOMTransaction, closes it first.
                return OpenPort(port, baudRateCom, parityCom, dataBitsCom, stopBitsCom) ? 0 : 1;
            }
        }

        /// <summary>
        /// Opens and closes the port again, reporting whether opening succeeded.
        /// </summary>
        public bool COMStatusConnection(int port, string baudRateCom, string parityCom,
                                        int dataBitsCom, int stopBitsCom)
        {
            lock (ComLock)
            {
                bool ok = OpenPort(port, baudRateCom, parityCom, dataBitsCom, stopBitsCom);
                ClosePort();
                return ok;
            }
        }

        /// <summary>
        /// Returns a stage code: 1 means opening failed, 2 means packing failed, 3 means sending
        /// failed, 4 means receiving or parsing failed, and 0 means success. `response` holds the
        /// translated reply string only for stage 0 and is empty otherwise. Every exception is
        /// caught here; the message ends up in LastError and the raw reply in LastRawResponseHex.
        /// </summary>
        public int doCOMTransaction(int Port, string baudRateCom, string parityCom,
                                    int dataBitsCom, int stopBitsCom,
                                    string inputReqData, int transactionType,
                                    string szSignature, out string response)
        {
            Serilog.Log.Debug("Entering doCOMTransaction() method with parameters: Port={Port}, baudRateCom={baudRateCom}, parityCom={parityCom}, dataBitsCom={dataBitsCom}, stopBitsCom={stopBitsCom}, transactionType={transactionType}, szSignature={szSignature}",
                Port, baudRateCom, parityCom, dataBitsCom, stopBitsCom, transactionType, szSignature);
            lock (ComLock)
            {
                // The flag is set only after ComLock is acquired. A caller blocked behind another
                // COM operation therefore does not yet mark a transaction.
                transaflag = true;
                string responseCode = "";
                string portName = "COM" + Port.ToString();
                // `stage` advances only after each step completes. If a step throws, the method
                // returns the number of the step that failed.
                int stage = 1;
                var clock = System.Diagnostics.Stopwatch.StartNew();
                LastError = "";
                LastRawResponseHex = "";

                try
                {
                    if (!OpenPort(Port, baudRateCom, parityCom, dataBitsCom, stopBitsCom))
                    {
                        Serilog.Log.Error("COM connection failed on port {portNumber}: {Error}", portName, LastError);
                    }
                    else
                    {
                        Serilog.Log.Information("COM connection established successfully on port: {portNumber}", portName);
                        stage = 2;
                        Serilog.Log.Information("Packing transaction data");
                        // The pack buffer is 150 bytes here and 200 bytes on the TCP path.
                        // BuildRequestFrame throws InvalidDataException when no 0xFC 0x03 pair
                        // lies inside it.
                        byte[] szEcrBuffer = new byte[150];
                        pack(inputReqData, transactionType, szSignature, szEcrBuffer);

                        // Only STX..ETX plus the LRC byte of the packed buffer is sent.
                        byte[] finalReqData = BuildRequestFrame(szEcrBuffer);

                        Serilog.Log.Information("Packed data ready to send. Data size: {Size}, frame: {Frame}",
                            finalReqData.Length, BitConverter.ToString(finalReqData));
                        // Bytes 2 and 3 of the frame, as lowercase hex, form the key for
                        // SetReadTimeout. A frame of four bytes or fewer gets an empty key and the
                        // default timeout.
                        string commandCode = finalReqData.Length > 3
                            ? string.Format("{0:x2}{1:x2}", finalReqData[2], finalReqData[3])
                            : "";
                        stage = 3;
                        Serilog.Log.Information("Sending transaction request to terminal on COM port");
                        // Flushing right before the write drops any bytes that arrived after
                        // OpenPort's flush. Those bytes would otherwise be read as the reply.
                        serial.DiscardOutBuffer();
                        serial.DiscardInBuffer();
                        serial.WriteTimeout = WriteTimeoutMs;
                        serial.Write(finalReqData, 0, finalReqData.Length); // Sending transaction request
                        Serilog.Log.Information("Request sent. Waiting for terminal response.");
                        stage = 4;
                        // This must run before serialReceive, which takes serial.ReadTimeout as
                        // the overall deadline for the reply.
                        SetReadTimeout(commandCode); // Set read timeout
                        byte[] terminalResponse;
                        // ReadFrame throws TimeoutException on no reply or on a frame without ETX.
                        // BuildResponse throws InvalidDataException on a reply that is not a
                        // response frame. The catches below keep each one's message as LastError.
                        serialReceive(serial.ReadTimeout, out terminalResponse);
                        Serilog.Log.Information("Parsing the terminal response.");
                        responseCode = BuildResponse(terminalResponse);
                        Serilog.Log.Information("Final response assembled and ready: {responseFinal}", responseCode);
                        // Stage 0 is set only after the response is built, so any earlier
                        // exception leaves the nonzero stage that failed.
                        stage = 0;
                    }
                }
                catch (TimeoutException e)
                {
                    LastError = e.Message;
                    Serilog.Log.Error("Timeout at stage {Stage}: {Message}", stage, e.Message);
                }
                catch (System.IO.InvalidDataException e)
                {
                    LastError = e.Message;
                    Serilog.Log.Error("Invalid response at stage {Stage}: {Message}", stage, e.Message);
                }
                catch (Exception e)
                {
                    LastError = e.GetType().Name + ": " + e.Message;
                    Serilog.Log.Error("doCOMTransaction failed at stage {Stage}: {Exception}", stage, e.ToString());
                }
                finally
                {
                    // The finally block clears the flag and closes the port on every path, so a
                    // failed transaction does not leave the port open for the next caller.
                    transaflag = false;
                    ClosePort();
                    LastTransactionMs = clock.ElapsedMilliseconds;
                    Serilog.Log.Information("Closed and disposed the serial port.");
                    Serilog.Log.Information("Exiting doCOMTransaction() method with result {Result} after {Elapsed} ms", stage, LastTransactionMs);
                }

                // `response` is assigned after the try block. On failure it keeps the empty
                // responseCode.
                response = responseCode;
                return stage;
            }
        }

        /// <summary>
        /// Cuts the buffer filled by ECR.dll pack() down to STX..ETX plus the LRC byte.
        /// The ETX is taken as the 0x03 that follows a 0xFC byte.
        /// </summary>
        internal static byte[] BuildRequestFrame(byte[] packed)
        {
            int etx = -1;
            // The search starts at index 1, so the STX at index 0 is never examined as a 0xFC
            // marker. The bound i + 2 < Length makes sure the byte after ETX, the LRC, exists in
            // the buffer.
            for (int i = 1; i + 2 < packed.Length; i++)
            {
                // Only a 0x03 that follows 0xFC ends the frame. A 0x03 byte without 0xFC before it
                // is left as part of the payload.
                if (packed[i] == 0xFC && packed[i + 1] == ETX) { etx = i + 1; break; }
            }
            if (etx < 0)
                throw new System.IO.InvalidDataException("ECR.dll pack() produced no ETX: " + BitConverter.ToString(packed));

            // Worked example: for packed bytes 02 41 FC 03 5A 00 ..., the match is at i = 2, so
            // etx = 3. The frame is then the 5 bytes 02 41 FC 03 5A.
            byte[] frame = new byte[etx + 2];
            Array.Copy(packed, frame, etx + 1);          // STX .. payload .. ETX
            frame[etx + 1] = packed[etx + 1];            // LRC
            return frame;
        }

        /// <summary>
        /// Parses the response frame into the semicolon-separated string callers expect,
        /// with transaction-type translation applied. Throws on anything that is not an ECR
        /// response frame.
        /// </summary>
        internal string BuildResponse(byte[] respData)
        {
            // ParseFrame stops at the first zero byte, so a zero-padded socket buffer and a serial
            // frame are handled the same way.
            byte[] frame = TrimTrailingBytes(ParseFrame(respData), 0);
            // Because ParseFrame already turned 0xFC into ';', this splits on both the terminal's
            // 0xFC separators and any literal ';' bytes. Worked example: 02 41 FC 42 gives the
            // fields "0241" and "42".
            string[] fields = SplitToHexFields(frame, 0x3B); // split by ';' separator (0x3B => ';' in ascii)
            if (fields.Length < 2)
                throw new System.IO.InvalidDataException("Terminal response is not an ECR response frame: "
                    + BitConverter.ToString(respData) + " (\""
                    + Encoding.ASCII.GetString(respData) + "\")");

            string[] resps;
            // Field 1 is compared in its hex form, before ConvertHex.
            if (fields[1] == "4332")
            {
                if (fields.Length > 15)
                {
                    resps = new string[fields.Length];
                    int index = 1;
                    // For a long reply of this type, fields 5 through Length-4 are placed at
                    // positions 1 onward. Positions not filled stay null and add nothing but their
                    // ';' when joined. For 20 fields, fields 5..16 land at positions 1..12.
                    for (int i = 5; i < fields.Length - 3; i++)
                    {
                        resps[index] = ConvertHex(fields[i]);
                        index++;
                    }
                }
                else
                {
                    resps = new string[fields.Length];
                    for (int i = 0; i < fields.Length; i++)
                        resps[i] = ConvertHex(fields[i]);
                }
            }
            else
            {
                resps = new string[fields.Length];
                for (int i = 0; i < fields.Length; i++)
                    resps[i] = ConvertHex(fields[i]);
            }

            // Position 1 always exists, since fields.Length is at least 2 and resps has the same
            // length. CheckingTransactionType replaces any value it does not know with "50".
            resps[1] = CheckingTransactionType(resps[1]); // translate transaction ID
            return ConvertStringArrayToString(resps);
        }

        /// <summary>
        /// Keeps the response bytes up to the first zero byte and maps 0xFC to ';'.
        /// </summary>
        internal static byte[] ParseFrame(byte[] respData)
        {
            // Without a zero byte, the whole array is used. A zero at index 0 gives an empty
            // frame, which then fails BuildResponse's field-count check.
            int end = Array.IndexOf(respData, (byte)0);
            if (end < 0) end = respData.Length;
            byte[] frame = new byte[end];
            for (int i = 0; i < end; i++)
                frame[i] = respData[i] == 0xFC ? (byte)';' : respData[i];
            return frame;
        }

        /// <summary>
        /// Splits the data on a separator byte into lowercase two-digit hex tokens.
        /// Empty fields are preserved.
        /// </summary>
        internal static string[] SplitToHexFields(byte[] data, byte separator)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            // Every byte other than the separator is appended as two lowercase hex digits, so
            // ConvertHex can later rebuild it.
            foreach (byte b in data)
            {
                if (b == separator)
                {
                    fields.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.AppendFormat("{0:x2}", b);
                }
            }
            // The last field is added even when it is empty. So data ending in a separator yields
            // a trailing "" field, and empty data yields one empty field.
            fields.Add(current.ToString());
            return fields.ToArray();
        }

        /// <summary>
        /// Reads the terminal's response frame from the serial port within the given timeout.
        /// </summary>
        public void serialReceive(int timeout, out byte[] terminalResponse)
        {
            Serilog.Log.Debug("Starting serialReceive method with timeout: {Timeout}", timeout);
            // The delegate captures this local copy, so the reads stay on the port that was
            // current when the call started.
            System.IO.Ports.SerialPort port = serial;
            // ReadFrame owns the deadline and the idle logic. This delegate only performs one
            // bounded read and reports how many bytes came in.
            terminalResponse = ReadFrame(delegate(byte[] buffer, int waitMs)
            {
                // Each read gets the wait time ReadFrame computed, with a floor of 1 ms. That
                // overwrites the port's ReadTimeout, including the value SetReadTimeout set.
                port.ReadTimeout = Math.Max(1, waitMs);
                try
                {
                    return port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    // A timed-out read is reported as zero bytes. ReadFrame then recomputes the
                    // idle and overall deadlines rather than failing on the read itself.
                    return 0;
                }
            }, timeout);

            // The hex copy is kept before any parsing. If BuildResponse later throws, callers can
            // still inspect the bytes that arrived.
            LastRawResponseHex = BitConverter.ToString(terminalResponse);
            // Log before returning response to caller
            Serilog.Log.Information("Response received from terminal: {terminalResponse}", LastRawResponseHex);
            string receivedString = Encoding.UTF8.GetString(terminalResponse);
            Serilog.Log.Information("Received byte data from serial: {ReceivedData}", receivedString);
        }

        /// <summary>
        /// Reads chunks from <paramref name="read"/> until an STX..ETX frame plus its LRC byte
        /// has arrived, the line goes idle or the overall timeout passes. Bytes before the STX
        /// and after the LRC are dropped.
        /// </summary>
        internal byte[] ReadFrame(Func<byte[], int, int> read, int timeout)
        {
            // `received` holds the bytes from STX onward once an STX is found, and before that,
            // all bytes seen. `stx` and `etx` are indices into this list.
            var received = new List<byte>(1024);
            var chunk = new byte[4096];
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // -1 means nothing has arrived yet. The idle-gap branches below only read this value
            // once received.Count > 0.
            long lastReceiveMs = -1;
            int stx = -1;
            int etx = -1;
            string closeReason = null;

            while (true)
            {
                long now = clock.ElapsedMilliseconds;
                int remaining = (int)(timeout - now);
                int idleGap;
                // Three phases set the wait: after ETX, a short LrcWaitMs for the checksum byte;
                // after bytes without ETX, an idle gap that ends the read; before any byte, only
                // the overall timeout.
                if (etx >= 0)
                {
                    // The LRC is the one byte right after ETX, so a count beyond etx + 1 means the
                    // frame is complete.
                    if (received.Count > etx + 1)
                        break; // frame complete: STX..ETX + LRC received
                    // Worked example: with LrcWaitMs 200, if ETX arrived at 80 ms and it is now
                    // 150 ms, idleGap is 130. The next read waits at most 130 ms for the LRC.
                    idleGap = LrcWaitMs - (int)(now - lastReceiveMs);
                    if (idleGap <= 0)
                        break; // nothing more coming after ETX
                }
                else if (received.Count > 0)
                {
                    // A frame that has started gets the longer IncompleteFrameIdleMs gap. Bytes
                    // with no STX at all are given up after the shorter UnframedIdleMs.
                    idleGap = (stx >= 0 ? IncompleteFrameIdleMs : UnframedIdleMs) - (int)(now - lastReceiveMs);
                    if (idleGap <= 0)
                    {
                        closeReason = stx >= 0 ? "STX received but no ETX" : "no STX framing";
                        break; // line went quiet without completing a frame
                    }
                }
                else
                {
                    // Before the first byte, no idle gap applies, and Math.Min below picks the
                    // remaining overall time.
                    idleGap = int.MaxValue;
                }

                // At the overall deadline, silence and an unfinished STX frame both throw. Bytes
                // without any STX are returned as they are, for BuildResponse to reject.
                if (remaining <= 0)
                {
                    if (received.Count == 0)
                    {
                        throw new TimeoutException("No response from terminal within " + timeout + " ms.");
                    }
                    // A frame that had ETX but not the LRC does not throw here. It is returned
                    // ending at ETX.
                    if (stx >= 0 && etx < 0)
                        throw new TimeoutException("Incomplete response from terminal within " + timeout + " ms ("
                            + received.Count + " bytes, no ETX): " + BitConverter.ToString(received.ToArray()));
                    closeReason = "overall timeout";
                    break;
                }

                // Worked example: with a 10000 ms timeout, 9900 ms elapsed and an idleGap of 3000,
                // the read waits at most 100 ms.
                int chunkTimeout = Math.Min(idleGap, remaining);
                int bytesRead = read(chunk, chunkTimeout);
                if (bytesRead > 0)
                {
                    lastReceiveMs = clock.ElapsedMilliseconds;
                    int previousCount = received.Count;
                    for (int i = 0; i < bytesRead; i++) received.Add(chunk[i]);
                    Serilog.Log.Debug("Received {Count} bytes from terminal (total {Total})", bytesRead, received.Count);

                    // The STX search runs only until one is found. Later 0x02 bytes are payload.
                    if (stx < 0)
                    {
                        stx = received.IndexOf(STX);
                        if (stx > 0)
                        {
                            Serilog.Log.Warning("Discarding {Count} bytes received before STX: {Bytes}",
                                stx, BitConverter.ToString(received.GetRange(0, stx).ToArray()));
                            // Leading noise is dropped, so the frame always starts at index 0 from
                            // here on.
                            received.RemoveRange(0, stx);
                            stx = 0;
                            previousCount = 0; // ETX is then searched from the frame start
                        }
                    }
                    if (stx >= 0 && etx < 0)
                    {
                        // The search starts no earlier than this chunk's first byte, so earlier
                        // bytes are not scanned again. It also starts after STX, so the STX byte
                        // can never be taken as ETX.
                        etx = received.IndexOf(ETX, Math.Max(stx + 1, previousCount));
                    }
                }
            }

            if (closeReason != null)
                Serilog.Log.Warning("Response completed by idle gap ({Reason}): {Count} bytes", closeReason, received.Count);

            // Anything past STX..ETX+LRC is not part of the frame.
            int frameEnd = etx >= 0 ? Math.Min(received.Count, etx + 2) : received.Count;
            // Bytes past the LRC are logged and cut off, so they do not reach BuildResponse.
            if (frameEnd < received.Count)
                Serilog.Log.Warning("Ignoring {Count} extra bytes after the response frame", received.Count - frameEnd);
            // A copy is made only when there is something to cut. Otherwise the whole list is
            // returned as an array.
            return frameEnd == received.Count ? received.ToArray() : received.GetRange(0, frameEnd).ToArray();
        }

        /// <summary>
        /// Reads one reply into a 50000-byte buffer and returns it with trailing zero bytes
        /// removed. Transient socket errors are retried. Any other SocketException, including the
        /// 90-second receive timeout, closes the socket and is rethrown to the caller.
        /// </summary>
        public void socketReceive(out byte[] terminalResponse)
        {
            Serilog.Log.Debug("Starting socketReceive method.");

            int responseCount = 0;
            // The buffer is reused on every pass through the loop, so bytes from an earlier
            // Receive stay after a shorter later one. Trimming removes only trailing zeros.
            var buffer = new byte[50000];
            var response = new byte[1];

            // The loop repeats while the byte count of the last Receive is below the trimmed
            // length. After a retried error, responseCount is still 0 and the initial response
            // length is 1, so 0 < 1 sends the loop around again.
            do
            {
                try
                {
                    Serilog.Log.Debug("Attempting to receive data from socket.");
                    // The timeout is set on each pass, so it also applies to a socket that
                    // doTCPIPConnection just replaced.
                    sock.ReceiveTimeout = 90000;
                    responseCount = sock.Receive(buffer);
                    // TrimTrailingBytes walks back over the whole 50000-byte buffer, not just
                    // responseCount bytes.
                    response = TrimTrailingBytes(buffer, 0);
                    Serilog.Log.Information("Response received from terminal: {terminalResponse}", BitConverter.ToString(response));
                    // Log before returning response to caller
                    string receivedString = Encoding.UTF8.GetString(response);
                    Serilog.Log.Information("Received byte data: {ReceivedData}", receivedString);
                }
                catch (SocketException se)
                {
                    Serilog.Log.Error("SocketException occurred: {Message}", se.Message);
                    // The socket stays open for a retry. A blocking socket reports its receive
                    // timeout as WouldBlock under Mono, and that is not retried.
                    if ((se.SocketErrorCode == SocketError.WouldBlock && !sock.Blocking) ||
                        se.SocketErrorCode == SocketError.IOPending ||
                        se.SocketErrorCode == SocketError.NoBufferSpaceAvailable)
                    {
                        Serilog.Log.Warning("Socket buffer empty, retrying...");
                        Thread.Sleep(30);
                        continue;
                    }
                    // Before rethrowing, the socket is closed. The caller's own Close in a finally
                    // block then acts on an already closed socket.
                    Serilog.Log.Error("Serious socket error occurred: {ErrorCode}, {ErrorMessage}", se.SocketErrorCode, se.Message);
                    doTCPIPDisconnection();
                    throw;
                }
            } while (responseCount < response.Length);

            Serilog.Log.Information("Successfully received data from socket.");
            terminalResponse = response;
        }

        /// <summary>
        /// Returns 0 when connected and 1 when the connection failed. The previous socket is always
        /// closed and replaced. On failure the new socket is closed again, so `sock` is never left
        /// half-connected.
        /// </summary>
        public int doTCPIPConnection(string IP, int PORT)
        {
            int tcpConStatus = 1;
            Serilog.Log.Debug("Enter doTCPIPConnection() method");
            Serilog.Log.Information("Enter doTCPIPConnection() method");
            // The address is parsed before the try block. A malformed IP string therefore reaches
            // the caller as the exception from IPAddress.Parse instead of a status of 1.
            System.Net.IPAddress ipAdd = System.Net.IPAddress.Parse(IP);
            System.Net.IPEndPoint remoteEP = new System.Net.IPEndPoint(ipAdd, PORT);
            try
            {
                sock.Close();
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Connect to the remote host.
                sock.Connect(remoteEP);
                Serilog.Log.Information("TCP/IP connection made successfully");
                tcpConStatus = 0;
            }
            catch (SocketException e)
            {
                System.Console.WriteLine("Problem connecting to host");
                Serilog.Log.Information("Problem connecting to host please check wifi or network connection");
                Serilog.Log.Error("Problem connecting to host please check wifi or network connection" + e.ToString());
                System.Console.WriteLine(e.ToString());
                tcpConStatus = 1;
                sock.Close();
            }


            return tcpConStatus;
        }


        /// <summary>
        /// Same connect logic as doTCPIPConnection with less logging. It returns 0 or 1 and leaves
        /// `sock` connected on success for the transaction that follows.
        /// </summary>
        public int doTCPIPConnectionTransaction(string IP, int PORT)
        {
            int tcpConStatus = 1;

            System.Net.IPAddress ipAdd = System.Net.IPAddress.Parse(IP);
            System.Net.IPEndPoint remoteEP = new System.Net.IPEndPoint(ipAdd, PORT);
            try
            {
                sock.Close();
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                sock.Connect(remoteEP);

                tcpConStatus = 0;


            }
            catch (SocketException e)
            {
                System.Console.WriteLine("Problem connecting to host");

                System.Console.WriteLine(e.ToString());

                tcpConStatus = 1;
                sock.Close();
            }


            return tcpConStatus;
        }

        /// <summary>
        /// Checks reachability only. It connects and then always closes the socket in finally, so
        /// after it returns `sock` is closed whether the connect worked or not.
        /// </summary>
        public bool doTCPIPHeartBeatCheck(string IP, int PORT)
        {
            Serilog.Log.Information("Enter doTCPIPHeartBeatCheck() method");
            bool status = false;
            System.Net.IPAddress ipAdd = System.Net.IPAddress.Parse(IP);
            System.Net.IPEndPoint remoteEP = new System.Net.IPEndPoint(ipAdd, PORT);
            try
            {
                // Close is called on the previous socket before it is replaced, the same as in the
                // other connect methods.
                sock.Close();
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                sock.Connect(remoteEP);

                status = true;
            }
            catch (SocketException e)
            {
                System.Console.WriteLine("Problem connecting to host");
                Serilog.Log.Information("TCP/IP connection fail please check network connection/teminal and ecr application must connected with same network");
                Serilog.Log.Error("Connectin failed" + e.ToString());
                System.Console.WriteLine(e.ToString());

                status = false;
                sock.Close();
            }
            finally
            {
                sock.Close();
            }


            return status;
        }

        /// <summary>
        /// Returns the same stage codes as doCOMTransaction, and `response` is empty unless the
        /// stage is 0. SocketException and InvalidDataException are caught and logged. Any other
        /// exception reaches the caller after the finally block closes the socket.
        /// </summary>
        public int doTCPIPTransaction(string IP, int PORT, string inputReqData, int transactionType, string szSignature, out string response)
        {
            Serilog.Log.Debug("Entering doTCPIPTransaction() method");
            Serilog.Log.Information("Starting TCP/IP transaction with IP: {IP}, Port: {PORT}, Transaction Type: {transactionType}", IP, PORT, transactionType);

            byte[] terminalResponse;
            string responseCode = "";
            int stage = 1;

            bool terminalStatus = false;

            try
            {
                sock.Close();
                // Up to four reachability checks run: this one, and three more in the loop below
                // only if it fails. There is no delay between them.
                terminalStatus = doTCPIPHeartBeatCheck(IP, PORT);

                int retryAttempt = 3;

                if (!terminalStatus)
                {
                    for (int i = 0; i < retryAttempt; i++)
                    {
                        Serilog.Log.Information("Retry {retryAttempt}: Waiting for 20 seconds before reattempting", i + 1);

                        terminalStatus = doTCPIPHeartBeatCheck(IP, PORT);
                        if (terminalStatus)
                        {
                            Serilog.Log.Information("Connection successful on retry {retryAttempt}", i + 1);
                            break;
                        }


                    }
                }


                if (terminalStatus)
                {
                    // The heartbeat closed its own connection, so a fresh connection is opened
                    // here for the actual exchange.
                    int resultTcpStatus = doTCPIPConnectionTransaction(IP, PORT);

                    if (resultTcpStatus == 0)
                    {
                        Serilog.Log.Information("Transaction request: {inputReqData}", inputReqData);

                        // If pack() finds no 0xFC 0x03 pair, BuildRequestFrame throws
                        // InvalidDataException with stage still 2.
                        byte[] szEcrBuffer = new byte[200];
                        stage = 2;
                        pack(inputReqData, transactionType, szSignature, szEcrBuffer);
                        Serilog.Log.Debug("Packed request data: {inputReqData}, Transaction Type: {transactionType}, Signature: {szSignature}",
                            inputReqData, transactionType, szSignature);

                        // Only STX..ETX plus the LRC byte of the packed buffer is sent.
                        byte[] finalReqData = BuildRequestFrame(szEcrBuffer);
                        Serilog.Log.Information("Packed data resized and ready to send. Data size: {Size}", finalReqData.Length);

                        stage = 3;
                        // Send returns the number of bytes queued, and that count is not checked.
                        sock.Send(finalReqData); // Sending transaction request

                        Serilog.Log.Information("Transaction request sent successfully to the terminal");
                        stage = 4;
                        // A serious socket error makes socketReceive close the socket and rethrow.
                        // The SocketException catch here then ends the call with stage 4.
                        socketReceive(out terminalResponse);
                        responseCode = BuildResponse(terminalResponse);
                        stage = 0;
                    }
                    else
                    {
                        Console.WriteLine("prblem on connection terminal");
                    }
                }

            }
            catch (SocketException se)
            {
                Console.WriteLine(se.ToString());
                Serilog.Log.Error("Socket Exception occurred: {ErrorMessage}", se.Message);
            }
            catch (System.IO.InvalidDataException e)
            {
                Serilog.Log.Error("Invalid terminal response: {ErrorMessage}", e.Message);
            }
            finally
            {
                // Closing in finally also covers the heartbeat-failure path, where the transaction
                // connection was never opened.
                sock.Close();
                Serilog.Log.Information("Exiting doTCPIPTransaction() method");
            }

            // When the terminal is unreachable, no stage beyond 1 is reached, so the call returns
            // 1 with an empty response.
            response = responseCode;
            return stage;
        }

        /// <summary>
        /// Returns 0 once Close has returned. The catch handles only IOException, so any other
        /// exception from Close reaches the caller.
        /// </summary>
        public int doTCPIPDisconnection()
        {
            int tcpConStatus = 1;
            try
            {
                sock.Close();
                tcpConStatus = 0;
            }
            catch (System.IO.IOException e)
            {
                System.Console.WriteLine("Problem on disconnecting host");

                System.Console.WriteLine(e.ToString());

            }

            return tcpConStatus;
        }
        /// <summary>
        /// Taking ComLock makes a disconnect wait for a running transaction or open to finish,
        /// instead of closing the port underneath it.
        /// </summary>
        public int doCOMDisconnection()
        {
            try
            {
                // ClosePort swallows its own errors, so in practice this returns 0.
                lock (ComLock)
                {
                    ClosePort();
                }
                return 0;
            }
            catch (Exception e)
            {
                Serilog.Log.Error("Problem on disconnecting host: {Message}", e.Message);
                return 1;
            }
        }


        /// <summary>
        /// Returns a new array without the trailing run of trimValue bytes, and leaves the input
        /// unchanged. Example: 41 42 00 00 becomes 41 42. An all-trimValue or empty buffer yields
        /// an empty array.
        /// </summary>
        public byte[] TrimTrailingBytes(byte[] buffer, byte trimValue)
        {
            int endIndex = buffer.Length;

            // Only trailing bytes are removed. A trimValue byte in the middle of the data stays.
            while (endIndex > 0 && buffer[endIndex - 1] == trimValue)
            {
                endIndex--;
            }

            // Copy all elements from index 0 to endIndex-1.
            byte[] final = new byte[endIndex];
            Array.Copy(buffer, final, final.Length);

            return final;
        }
        /// <summary>
        /// Reads the string two hex digits at a time, each pair giving one character. Example:
        /// "4142" becomes "AB". A trailing odd digit is ignored, an empty string yields "", and a
        /// non-hex pair makes Convert.ToInt64 throw FormatException.
        /// </summary>
        public static string ConvertHex(String hexString)
        {
            string ascii = string.Empty;

            for (int i = 0; i + 1 < hexString.Length; i += 2)
            {
                // ToInt64 followed by ToChar maps each pair to a character code from 0 to 255.
                ascii = ascii + System.Convert.ToChar(System.Convert.ToInt64(hexString.Substring(i, 2), 16));
            }

            return ascii;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of rawData with SHA-256. It returns 64 lowercase hex characters,
        /// two per byte of the 32-byte digest.
        /// </summary>
        public string ComputeSha256Hash(string rawData)
        {
            // Create a SHA256   
            using (SHA256 sha256Hash = SHA256.Create())
            {
                // ComputeHash - returns byte array  
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                // Convert byte array to a string   
                StringBuilder builder = new StringBuilder();
                // The "x2" format keeps leading zeros, so every byte produces exactly two
                // characters.
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }

        // Cardholders must be able to see the start (6 digits) and end (4 digits) of the card;
        // the digits in between are masked
        public string MaskDigitsPan(string source)
        {
            // Use StringBuilder for efficient character manipulation
            StringBuilder result = new StringBuilder(source);

            // Index of the first digit after the leading 6 digits
            int indexToStartMasking = -1;

            // Only digits are counted. Spaces, dashes and other separators keep their places and
            // are never masked.
            int digitsSeen = 0;
            for (int i = 0; i < result.Length; i++)
            {
                if (Char.IsDigit(result[i]))
                {
                    digitsSeen++;

                    // Masking starts after the first 6 digits
                    if (digitsSeen > 6)
                    {
                        // The masking start is the position of the seventh digit, not the seventh
                        // character. In "1234 5678...", that is the position of "7".
                        indexToStartMasking = i;
                        break;
                    }
                }
            }

            // No more than 6 digits: nothing to mask
            if (indexToStartMasking < 0)
            {
                return result.ToString();
            }

            // Variable to count the number of digits encountered for the last 4 digits masking
            int digitsFromEnd = 0;

            // Mask every digit before the last 4, down to the start index
            for (int i = result.Length - 1; i >= indexToStartMasking; i--)
            {
                // The backward pass masks every digit between the seventh digit and the last four.
                // Example: "1234567890123456" becomes "123456******3456". With exactly 8 digits,
                // the seventh and eighth digits are themselves among the last four, so nothing is
                // masked.
                if (Char.IsDigit(result[i]))
                {
                    digitsFromEnd++;

                    // Keep the last 4 digits
                    if (digitsFromEnd > 4)
                    {
                        result[i] = '*';
                    }
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Every element, including the last, is followed by ';'. So {"a","b"} gives "a;b;", and an
        /// empty array gives "". Null elements contribute nothing but their separator.
        /// </summary>
        public string ConvertStringArrayToString(string[] array)
        {
            // Using StringBuilder for efficient string concatenation
            StringBuilder sb = new StringBuilder();

            // Iterate through each element in the array
            foreach (string str in array)
            {
                // Append the current string and the semicolon
                sb.Append(str);
                // The separator after the last element is part of the format BuildResponse returns
                // to callers.
                sb.Append(';');
            }
            return sb.ToString();
        }

        // transaction type
        public string CheckingTransactionType(string command)
        {
            // 50 => unknown transaction type

            switch (command)
            {
                case "A0":
                    return "17";

                case "A1":
                    return "0";

                case "A2":
                    return "1";

                case "A3":
                    return "8";

                case "A4":
                    return "3";

                case "A5":
                    return "9";

                case "A6":
                    return "2";

                case "A7":
                    return "4";

                case "A8":
                    return "5";

                case "A9":
                    return "6";

                case "B1":
                    return "10";

                case "B2":
                    return "11";

                case "B3":
                    return "12";

                case "B4":
                    return "13";

                case "B6":
                    return "18";

                case "B7":
                    return "19";

                case "B8":
                    return "20";

                case "B9":
                    return "21";

                case "C1":
                    return "22";

                case "C2":
                    return "23";

                case "C3":
                    return "24";

                // Any code not listed, including null, maps to "50". The comparison is
                // case-sensitive, so "a1" falls here too.
                default:
                    Console.WriteLine("Invalid transactionType");
                    return "50";
            }
        }

        /// <summary>
        /// Sets the serial ReadTimeout from the request's command code.
        /// </summary>
        private void SetReadTimeout(string commandCode)
        {
            // The key is the lowercase hex pair built in doCOMTransaction. The case labels contain
            // only digits, so letter case does not affect matching. Any other key, including the
            // empty one, gets the 50000 ms default.
            switch (commandCode)
            {
                case "4232":
                    serial.ReadTimeout = 90000; // 90 seconds read timeout
                    break;

                case "4130":
                case "4236":
                case "4237":
                    serial.ReadTimeout = 10000; // 10 seconds read timeout
                    break;

                case "4331":
                    serial.ReadTimeout = 180000; // 180 seconds read timeout
                    break;

                case "4333":
                    serial.ReadTimeout = 5000; // 5 seconds read timeout
                    break;

                default:
                    serial.ReadTimeout = 50000; // Default read timeout
                    break;
            }
            // serialReceive takes the value set here as the overall deadline. The individual reads
            // inside it then change serial.ReadTimeout again.
            Serilog.Log.Information("Set read timeout based on response code {responseCode}: {Timeout}", commandCode, serial.ReadTimeout);
        }
    }
}
