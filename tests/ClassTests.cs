using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace RALNEZO.Tests {

    // The rules of the public classes, in this process.
    public class ClassTests {

        // The first connection's text, once it closes.
        public static Task<String> Receive(TcpListener listener) {
            // Accepting runs on a pool thread, so a caller can start this before the other side
            // connects and collect the whole text once that side closes.
            return Task.Run(() => new StreamReader(listener.AcceptTcpClient().GetStream()).ReadToEnd());
        }

        // Each JSON event read by a real JSON parser; throws on one that is not JSON.
        public static List<XElement> Events(Task<String> received) {
            Assert.True(received.Wait(30000), "no log connection");
            // The split on newline, closing brace, newline removes each event's final brace, so it
            // is put back before parsing. The JSON reader maps keys to child elements, so nested
            // fields read as instant, then nanoOfSecond.
            return received.Result.Split(new[] { "\n}\n" }, StringSplitOptions.RemoveEmptyEntries).Select(e =>
                XElement.Load(JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(e + "}"), XmlDictionaryReaderQuotas.Max))).ToList();
        }

        /// <summary>
        /// Records each request string it is handed and returns 0, so the test can check exactly
        /// what extractTransactionRequest passed on.
        /// </summary>
        class Recorder : ITransactionHandler {
            public List<String> seen = new List<String>();
            public int handleTransaction(String s, int start=0, int lim=-1) {
                seen.Add(s);
                return 0;
            }
        }

        [Fact]
        public void DCBusylightSelectDeviceErrorsAndDeviceChange() {
            StringWriter err = new StringWriter();
            Console.SetError(err);
            DCBusylight light = new DCBusylight();
            IHeadset inst;
            // Before init_lib, select_device gives -6.
            Assert.Equal(-6, light.select_device(null, null));
            Environment.SetEnvironmentVariable("BUSYLIGHT_DEVICES", "0");
            light.init_lib(out inst);
            Assert.Equal(-2, light.select_device(null, null));
            Environment.SetEnvironmentVariable("BUSYLIGHT_DEVICES", null);
            light.busylight_devices_changed();
            Assert.Equal("busylight 1: light 0,70,10", err.ToString().Trim());
            // After shutdown_lib, select_device is back to -6.
            light.shutdown_lib();
            Assert.Equal(-6, light.select_device(null, null));
        }

        [Fact]
        public void ExtractTransactionRequestTakesWholeRequestsAndTrimBufferHeadMovesTheTail() {
            Recorder handler = new Recorder();
            TransactionReceiver reader = new TransactionReceiver(handler);
            String first = "<transaction transid=\"1\"><method>attach</method></transaction> \r\n";
            String second = "<transaction transid=\"2\"><method>detach</method></transaction>";
            String buf = "noise" + first + second + "<transaction transid=\"3\">";
            // "noise" is 5 characters. One call drops it and takes only the first request, with
            // its trailing space and CRLF, returning 5 + first.Length.
            Assert.Equal(5 + first.Length, reader.extractTransactionRequest(buf));
            // On the rest, the second request is taken up to where the unclosed third one starts.
            Assert.Equal(second.Length, reader.extractTransactionRequest(buf.Substring(5 + first.Length)));
            // An unclosed request returns 0 and reaches no handler, which the seen list confirms.
            Assert.Equal(0, reader.extractTransactionRequest("<transaction transid=\"3\">"));
            Assert.Equal(new[] { first, second }, handler.seen);

            Byte[] bytes = Encoding.ASCII.GetBytes("0123456789");
            // With 10 bytes in use and 4 consumed, the 6 bytes "456789" move to the front and 6 is
            // returned. A consumed count past the used length gives 0.
            Assert.Equal(6, reader.trimBufferHead(bytes, 10, 4));
            Assert.Equal("456789", Encoding.ASCII.GetString(bytes, 0, 6));
            Assert.Equal(0, reader.trimBufferHead(bytes, 10, 12));
        }

        [Fact]
        public void JsonLogStreamWriterSendsEachLineAsAJsonEvent() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            JsonLogStreamWriter writer = new JsonLogStreamWriter("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            Task<String> text = Receive(listener);
            Assert.Equal("\\\"\\\\\\n\\u0001", writer.escapeJsonString("\"\\\n\u0001"));
            // A line a ms, from just before a whole second until one is sent within its first ms,
            // where nanoOfSecond is 0.
            Func<long> ms = () => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            // Sleeps to about 980 ms into a second: at 500 ms it sleeps (1980-500)%1000 = 480; at
            // 990 ms it sleeps 990, to 980 ms of the next second.
            Thread.Sleep((1980 - DateTime.UtcNow.Millisecond) % 1000);
            long before, after;
            do {
                Thread.Sleep(1);
                before = ms();
                writer.WriteLine("line");
                after = ms();
            } while ((before != after || before % 1000 != 0) && DateTime.UtcNow < deadline);
            // Text without a newline, then Close: the last event must carry "tail", so Close sends
            // the unfinished line.
            writer.Write("tail");
            writer.Close();
            List<XElement> events = Events(text);
            Assert.Contains(events, e => (long)e.Element("timeMillis") % 1000 == 0 && e.Element("instant").Element("nanoOfSecond").Value == "0");
            Assert.Equal("tail", events.Last().Element("message").Value);
        }
    }
}
