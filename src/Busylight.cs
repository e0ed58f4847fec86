/*
 * Wraps a light device so it can be shown by a product, USB and firmware label, and provides a
 * TextWriter that sends each completed line of text as one JSON event over TCP. The writer
 * connects in its constructor and collects characters in lineBuffer. A newline, or a WriteLine
 * call, hands the buffer to Flush, which timestamps it, escapes it and sends it. After a failed
 * send the socket is dropped and later lines are discarded silently; Close flushes the last
 * partial line before shutting the socket down.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace RALNEZO {

    public class BusylightDeviceClass {
        public Busylight.IBusylightDevice bl = null;
        public BusylightDeviceClass(Busylight.IBusylightDevice device) {
            bl = device;
        }
        public String name {
            get {
                // Two spaces separate the product and USB id, and one space comes before the
                // firmware release; a null bl makes this getter throw.
                return bl.ProductID + "  " + bl.USBID + " " + bl.FirmwareRelease;
            }
        }
    }

    /// <summary>
    /// Sends each log line as one JSON object shaped like a log4j JSON layout event over TCP.
    /// </summary>
    public class JsonLogStreamWriter : System.IO.TextWriter {

        /// <summary>
        /// Null before connecting, after a failed send and after Close; Flush checks it, so writes
        /// made in those states are dropped.
        /// </summary>
        protected Socket socket = null;
        protected String loghost = null;
        protected int logport = 0;
        /// <summary>
        /// Holds text written since the last flush; it can hold several lines when Write(string)
        /// gets text whose newlines are not at its end.
        /// </summary>
        protected String lineBuffer = "";

        private readonly DateTime Jan1St1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Connects to the loopback address at once; a refused connection throws out of the
        /// constructor.
        /// </summary>
        public JsonLogStreamWriter(int port) {
            logport = port;
            this.openConnection(IPAddress.Loopback, port);
        }

        public JsonLogStreamWriter(String host, int port) {
            loghost = host;
            logport = port;
            // Only the first address DNS returns is tried; an empty result makes the index throw.
            this.openConnection(Dns.GetHostAddresses(host)[0], port);
        }

        override public System.Text.Encoding Encoding {
         get { return System.Text.Encoding.UTF8; }
        }

        /// <summary>
        /// Always returns 0 when it gets this far; connection failures surface as exceptions from
        /// Connect, not as a code.
        /// </summary>
        public int openConnection(IPAddress ip, int remotePort) {
            IPEndPoint remoteEP = new IPEndPoint(ip, remotePort);
            Socket sender = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            sender.Connect(remoteEP);
            Console.WriteLine("openConnection: connected " + remoteEP.ToString());
            socket = sender;
            return 0;
        }

        private long currentTimeMillis() {
            // For example, 1.5 seconds after the epoch gives 1500; the cast drops fractional
            // milliseconds.
            return (long)(DateTime.UtcNow - Jan1St1970).TotalMilliseconds;
        }

        public String escapeJsonString(String s) {
            String rslt = "";
            foreach (char c in s) {
                // Control characters below U+0020, the double quote and the backslash get a
                // backslash; every other character, non-ASCII included, passes through and is
                // UTF-8 encoded later.
                if ((c >= '\0' && c < ' ') || c=='"' || c=='\\') {
                    rslt += '\\';
                    if (c=='"' || c=='\\') {
                        rslt += c;
                    }
                    else if (c=='\n') {
                        rslt += 'n';
                    }
                    else if (c=='\r') {
                        rslt += 'r';
                    }
                    else if (c=='\t') {
                        rslt += 't';
                    }
                    else if (c=='\b') {
                        rslt += 'b';
                    }
                    else if (c=='\f') {
                        rslt += 'f';
                    }
                    else {
                        rslt += String.Format("u{0:X4}", (int)c);
                    }
                }
                else {
                    rslt += c;
                }
            }
            return rslt;
        }

        override public void Flush() {
            Socket sender = this.socket;
            String line = this.lineBuffer;
            // The buffer is cleared before the send, so a line whose send fails is lost and not
            // retried.
            this.lineBuffer = "";
            // With no socket or an empty buffer nothing is sent, but the buffer is still cleared.
            if (sender!=null && !String.IsNullOrEmpty(line)) {
                long ms = this.currentTimeMillis();
                int threadid = System.Threading.Thread.CurrentThread.ManagedThreadId;
                // ms 1712 gives epochSecond 1 and nanoOfSecond 712000000.
                String json = "{ \"timeMillis\" : " + ms + ", \"instant\" : { \"epochSecond\" : " + ms/1000 + ", \"nanoOfSecond\" : " + (ms % 1000) * 1000000 + " }, \"thread\" : \""+threadid+"\", \"level\" : \"INFO\", \"loggerName\" : \"headsets.busylight\",\n"+
                              "  \"message\" : \""+this.escapeJsonString(line)+"\",\n" +
                              "  \"endOfBatch\" : false, \"loggerFqcn\" : \"org.apache.logging.log4j.spi.AbstractLogger\",\n" +
                              "  \"source\" : { \"class\" : \"\", \"method\" : \"\", \"file\" : \"\", \"line\" : 0 }\n}\n";
                try {
                    Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);
                    // The message keeps the line's own trailing newline, escaped as \n, because
                    // Write(char) and Write(String) flush with it still in the buffer.
                    sender.Send(bytes, 0, bytes.Length, SocketFlags.None);
                }
                catch (Exception) {
                    this.socket = null; // don't dispose
                    try {
                        sender.Close();
                    }
                    catch (Exception) {}
                }
            }
        }

        override public void Write(char c) {
            this.lineBuffer += c;
            if (c=='\n') {
                // Every newline triggers a send of the whole buffer, including text appended
                // earlier by Write(String).
                this.Flush();
            }
        }

        override public void Write(String s) {
            this.lineBuffer += s;
            // Only a string that ends in a newline flushes; a newline in the middle stays in the
            // buffer and goes out in one message with what follows.
            if (s.EndsWith("\n")) {
                this.Flush();
            }
        }

        /// <summary>
        /// Flushes at once without appending a newline, so this message has no trailing \n, unlike
        /// lines sent through Write.
        /// </summary>
        override public void WriteLine(String s) {
            this.lineBuffer += s;
            this.Flush();
        }

        override public void Close() {
            // Flushing comes first so a pending partial line goes out while the socket is still
            // set; errors from Shutdown and Close are ignored.
            this.Flush();
            Socket sender = this.socket;
            this.socket = null;
            if (sender!=null) {
                try {
                    sender.Shutdown(SocketShutdown.Both);
                } catch (Exception) {}
                try {
                    sender.Close();
                } catch (Exception) {}
            }
        }
    }
}
