using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace RALNEZO.Tests {

    // HeadsetHandler.exe started under Mono as its users start it; the stand-in's light lines come
    // from its standard error.
    public class ProgramTests {

        static String Request(int transid, String method) {
            // Every request carries userid u1, which Describe reads back from each reply.
            return "<transaction transid=\"" + transid + "\" userid=\"u1\"><method>" + method + "</method></transaction>";
        }

        static Process Start(String args, out Task<String> output, out Task<String> lights) {
            // HeadsetHandler.exe is resolved relative to the test output folder.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "HeadsetHandler.exe " + args) {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            psi.EnvironmentVariables["BUSYLIGHT_DEVICES"] = "1";
            Process p = Process.Start(psi);
            // Both pipes are drained from the start; a child blocked on a full pipe would never
            // exit, and WaitForExit would time out.
            output = p.StandardOutput.ReadToEndAsync();
            lights = p.StandardError.ReadToEndAsync();
            return p;
        }

        static String[] Lights(Task<String> err) {
            return err.Result.Split('\n').Where(l => l.StartsWith("busylight")).Select(l => l.Replace("busylight 1: ", "").Trim()).ToArray();
        }

        static String Describe(XElement x) {
            // Gives strings like "1 u1 attach SUCCESS". A reply missing transid, userid, method or
            // result throws here.
            return x.Attribute("transid").Value + " " + x.Attribute("userid").Value + " " + x.Element("method").Value + " " + x.Element("result").Value;
        }

        // One request a line on standard input; gives "final transid userid method result" per reply.
        static String[] RunStdin(out String[] lights, params String[] requests) {
            Task<String> output, err;
            Process p = Start("", out output, out err);
            // Closing standard input ends the request stream; the process must then finish for
            // WaitForExit to pass.
            p.StandardInput.Write(String.Join("\n", requests) + "\n");
            p.StandardInput.Close();
            Assert.True(p.WaitForExit(60000));
            lights = Lights(err);
            // Each reply on stdout reads reply(final=X) followed by its result element. The lazy
            // match takes one element per reply and puts the final flag in front, as in "True 3 u1
            // detach SUCCESS".
            return Regex.Matches(output.Result, @"reply\(final=(\w+)\): (<transactionResult[\s\S]*?</transactionResult>)").Cast<Match>()
                .Select(m => m.Groups[1].Value + " " + Describe(XElement.Parse(m.Groups[2].Value))).ToArray();
        }

        // The test listens as the telephony client; gives "transid userid method result" per reply.
        // With reset the client drops the connection with a reset instead of reading the replies.
        static String[] RunSocket(String requests, out String[] lights, TcpListener log = null, bool reset = false) {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<String> output, err;
            // The first argument is the listener's port, the second is the log port when one is
            // given; the child connects to the test.
            Process p = Start(((IPEndPoint)listener.LocalEndpoint).Port + (log==null ? "" : " " + ((IPEndPoint)log.LocalEndpoint).Port), out output, out err);
            Task<TcpClient> accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(30000), "no connection");
            String replies;
            using (TcpClient client = accept.Result) {
                client.ReceiveTimeout = 30000;
                Byte[] bytes = Encoding.UTF8.GetBytes(requests);
                // All requests go out in one write, so the child may receive several in a single
                // read.
                client.GetStream().Write(bytes, 0, bytes.Length);
                // Linger on with timeout 0 makes the dispose below send a reset. Without reset,
                // the replies are read to the end, which waits for the child to close its side.
                client.Client.LingerState = new LingerOption(reset, 0);
                replies = reset ? "" : new StreamReader(client.GetStream()).ReadToEnd();
            }
            // With reset, no detach was sent, so the child must end on the reset alone to pass the
            // exit check.
            listener.Stop();
            Assert.True(p.WaitForExit(30000));
            lights = Lights(err);
            // Replies arrive as several root elements in a row, so they are wrapped in one root
            // before parsing.
            return XElement.Parse("<r>" + replies + "</r>").Elements().Select(Describe).ToArray();
        }

        [Fact]
        public void StdinModeRepliesToEachRequestAndDetachIsFinal() {
            String[] lights;
            Assert.Equal(new[] { "False 1 u1 attach SUCCESS", "False 2 u1 setAway SUCCESS", "True 3 u1 detach SUCCESS" },
                RunStdin(out lights, Request(1, "attach"), Request(2, "setAway"), Request(3, "detach")));
        }

        [Fact]
        public void SocketModeAnswersOnTheSocketAndEndsAfterDetachOrAReset() {
            String[] lights;
            Assert.Equal(new[] { "1 u1 attach SUCCESS", "2 u1 detach SUCCESS" }, RunSocket(Request(1, "attach") + Request(2, "detach"), out lights));
            // Checks only, inside RunSocket, that the child exits within 30 s after the reset.
            RunSocket(Request(1, "attach"), out lights, null, true);
        }

        [Fact]
        public void LogPortGetsConsoleLinesAsJsonEvents() {
            TcpListener log = new TcpListener(IPAddress.Loopback, 0);
            log.Start();
            // The log listener starts reading before the child runs, and it collects everything
            // until the child closes the log connection.
            Task<String> events = ClassTests.Receive(log);
            String[] lights;
            RunSocket(Request(1, "attach") + Request(2, "detach"), out lights, log);
            Assert.Contains(ClassTests.Events(events), e => e.Element("message").Value == "handleTransaction: identified attach"
                && e.Element("loggerName").Value == "headsets.busylight");
        }

        [Theory]
        [InlineData("setHeadsetRingState setHeadsetDialState setHeadsetInCallState setHeadsetMutedState setHeadsetHeldState",
            "light 0,70,10|alert 255,255,0 Alarm2 VeryLow|light 80,0,0|light 80,0,0|flash 80,0,0 / 0,0,0|flash 80,0,0 / 0,0,0")]
        [InlineData("setAvailable setLoggedIn setAway setDND setOffline",
            "light 0,70,10|light 0,70,10|light 0,0,50|light 70,30,0|light 80,0,0|light 0,0,0")]
        public void SetRequestsShowTheirColours(String methods, String expected) {
            String[] lights;
            // Methods get transids from 1 up, and transid 9 is the detach that ends the run.
            RunSocket(String.Concat(methods.Split(' ').Select((m, i) => Request(i + 1, m))) + Request(9, "detach"), out lights);
            // Each row has one light more than methods: a leading 0,70,10 is followed by one entry
            // per method in order. The detach adds light 0,0,0 and the terminate line.
            Assert.Equal(expected.Split('|').Concat(new[] { "light 0,0,0", "busylight: terminated" }), lights);
        }

        [Fact]
        public void DetachEndsTheLightUntilANewAttach() {
            String[] lights;
            // In stdin mode the process keeps answering after detach. setDND then gets ENOSYS and
            // shows no light, and a new attach brings back 0,70,10 before setDND shows 80,0,0.
            Assert.Equal(new[] { "False 1 u1 monitorHeadset SUCCESS", "True 2 u1 detach SUCCESS", "False 3 u1 setDND ENOSYS: Headset not available",
                "False 4 u1 attach SUCCESS", "False 5 u1 setDND SUCCESS" },
                RunStdin(out lights, Request(1, "monitorHeadset"), Request(2, "detach"), Request(3, "setDND"), Request(4, "attach"), Request(5, "setDND")));
            Assert.Equal(new[] { "light 0,70,10", "light 0,0,0", "busylight: terminated", "light 0,70,10", "light 80,0,0" }, lights);
        }

        [Fact]
        public void UnknownMethodsAreRefusedAndRequestsWithoutTransidUnanswered() {
            String[] lights;
            // getState is refused with EINVAL. The request without a transid gets no reply at all,
            // so the list skips from 2 to 4.
            Assert.Equal(new[] { "1 u1 attach SUCCESS", "2 u1 getState EINVAL: Unknown command", "4 u1 detach SUCCESS" },
                RunSocket(Request(1, "attach") + Request(2, "getState") + "<transaction userid=\"u1\"><method>setDND</method></transaction>"
                    + Request(4, "detach"), out lights));
        }
    }
}
