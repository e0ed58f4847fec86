/*
 * Receives XML transaction requests from a receiver, turns each into a light state and answers
 * with an XML transactionResult. Main picks a socket or stdin receiver from the first argument,
 * can redirect console output to the JSON log stream, initialises a light and then blocks in
 * serveTransactions. handleTransaction switches on the method element: attach creates the light if
 * none exists, monitorHeadset and set methods select a device and apply a state, and detach shuts
 * the light down. Unknown methods get an error reply, as does any non-attach method while no
 * headset exists. The headset field is shared by Main and every transaction, and is cleared on
 * detach or a failed attach.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

using System.Windows.Forms;

namespace RALNEZO {

    internal class HeadsetHandler : ITransactionHandler, IDeviceEventHandler {

        /// <summary>
        /// Built on first use; maps exact presence method names to a group from 0 to 4 and is
        /// shared by all instances.
        /// </summary>
        static Dictionary<String, int> state_name_map = null;
        
        protected IHeadset headset = null;
        protected ITransactionReceiver receiver = null;
        protected String monitorTransId = null;
        protected String selected_idev_name = null;
        protected String selected_odev_name = null;

        public HeadsetHandler() {
        }

        /// <summary>
        /// The receiver is stored before connecting so replies can use it. The receive loop runs
        /// only when openConnection returns a non-negative code, and that code is returned.
        /// </summary>
        public int serveTransactions(ITransactionReceiver recvr, int port) {
            int rc = 0;
            receiver = recvr;
            if ((rc = recvr.openConnection(port)) >= 0) {
                recvr.receiveTransactionRequests();
                recvr.closeConnection();
            }
            return rc;
        }

        /// <summary>
        /// If the parameters element is absent, both names stay null and select_device is still
        /// called. A parameters element that lacks either child throws on .Value; the exception is
        /// logged and rc stays -1.
        /// </summary>
        protected int selectDevice(String transaction) {
            int rc = -1;
            String inDev = null;
            String outDev = null;
            try {
                XElement x = XElement.Parse(transaction);
                XElement par = x.Element("parameters");
                if (par != null) {
                    inDev = par.Element("inputAudioDevice").Value;
                    outDev = par.Element("outputAudioDevice").Value;
                }
                else {
                    Console.WriteLine("selectDevice: no parameters!");
                }

                rc = headset.select_device(inDev, outDev);
            }
            catch (Exception x) {
                Console.WriteLine("selectDevice: " + x.ToString());
            }
            if (rc<0) {
                Console.WriteLine("selectDevice: error " + rc);
            }
            return rc;
        }
        
        protected int replySuccess(String transaction) {
            return replyTransaction(transaction, "SUCCESS");
        }

        protected int replyUnknown(String transaction) {
            return replyTransaction(transaction, "EINVAL: Unknown command");
        }

        protected int replyHeadsetNotAvailable(String transaction) {
            return replyTransaction(transaction, "ENOSYS: Headset not available");
        }

        /// <summary>
        /// Builds the reply from the request's method, userid and transid. If the request cannot be
        /// parsed or lacks any of these, the exception is logged and the fallback XML, without ids
        /// or method, is sent instead. A detach method marks the reply final, which makes the
        /// socket receiver stop once the current data is processed.
        /// </summary>
        protected int replyTransaction(String transaction, String result) {
            bool finalmsg = false;
            string xmlResp = "<transactionResult>\r\n" +
                         "   <result>" + result + "</result>\r\n" +
                         "</transactionResult>\r\n";
            try {
                XElement x = XElement.Parse(transaction);
                String method = x.Element("method").Value;
                String userid = x.Attribute("userid").Value;
                String transid = x.Attribute("transid").Value;
                finalmsg = (method=="detach");

                x = new XElement("transactionResult",
                            new XElement("method", method),
                            new XElement("result", result)
                        );
                x.SetAttributeValue("transid", transid);
                x.SetAttributeValue("userid", userid);

                xmlResp = x.ToString();
            }
            catch (Exception ex) {
                Console.WriteLine("replyTransaction: " + ex.ToString());
            }
            return receiver.reply(xmlResp, finalmsg);
        }

        /// <summary>
        /// start and lim select the text to parse. start 5 with lim 20 takes 15 characters from
        /// index 5; start 5 with lim 5 or less takes the rest; start 0 with lim 20 takes the first
        /// 20. rc stays 0 except on attach, where it is the init_lib result or -2. An exception,
        /// such as a missing method element or transid attribute, is logged and no reply is sent.
        /// </summary>
        virtual public int handleTransaction(String s, int start=0, int lim=-1) {
            int rc = 0;
            String transaction = s;
            try {
                if (start>0) {
                    if (lim>start) {
                        transaction = s.Substring(start, lim-start);
                    }
                    else {
                        transaction = s.Substring(start);
                    }
                }
                else if (lim>0) {
                    transaction = s.Substring(0,lim);
                }

                XElement x = XElement.Parse(transaction);
                String method = x.Element("method").Value;
                String transid = x.Attribute("transid").Value;
                
                if (method=="attach") {
                    Console.WriteLine("handleTransaction: identified attach");
                    // method="attach"
                    if (headset==null) {
                        // Stays -2 if the constructor or init_lib throws, so the check below
                        // reports the headset as not available.
                        rc = -2;
                        try {
                            DCBusylight busylight = new DCBusylight();
                            rc = busylight.init_lib(out headset);
                        }
                        catch (Exception ex) {
                            Console.WriteLine("Busylight: " + ex.ToString());
                        }
                    }
                    // An attach while a headset already exists leaves rc at 0 and replies success
                    // without initialising again.
                    if (rc<0 || headset==null) {
                        headset = null;
                        replyHeadsetNotAvailable(transaction);
                    }
                    else {
                        replySuccess(transaction);
                    }
                }
                else if (headset==null) {
                    replyHeadsetNotAvailable(transaction);
                }
                else if (method=="monitorHeadset") {
                    Console.WriteLine("handleTransaction: identified monitor");
                    monitorTransId = transid;
                    selectDevice(transaction);
                    headset.set_callback(this);
                    replySuccess(transaction);
                }
                else if (method.StartsWith("set")) {
                    int idevstate = DCBusylight.PAL_AUDDEV_IDLE;
                    if (method.StartsWith("setHeadset")) {
                        if (method.Contains("Ring")) {
                            idevstate = DCBusylight.PAL_AUDDEV_RINGING;
                        }
                        else if (method.Contains("Dial")) {
                            idevstate = DCBusylight.PAL_AUDDEV_DIALING;
                        }
                        else if (method.Contains("InCall")) {
                            idevstate = DCBusylight.PAL_AUDDEV_INCALL;
                        }
                        else if (method.Contains("Muted")) {
                            idevstate = DCBusylight.PAL_AUDDEV_MUTED;
                        }
                        else if (method.Contains("Held")) {
                            idevstate = DCBusylight.PAL_AUDDEV_HELD;
                        }
                    }
                    else {
                        // Names match exactly and case-sensitively; an unknown name leaves
                        // idevstate at PAL_AUDDEV_IDLE. For example, setLunch is group 2, which
                        // becomes BUSYLIGHT_ORANGE (7).
                        if (state_name_map==null) {
                            Dictionary<String, int> map = new Dictionary<String,int>(18);
                            map.Add("setOnline", 0);
                            map.Add("setAvailable", 0);
                            map.Add("setHomeOffice", 0);
                            map.Add("setLoggedOut", 0);
                            map.Add("setGREEN", 0);
                            map.Add("setLoggedIn", 1);
                            map.Add("setBLUE", 1);
                            map.Add("setAway", 2);
                            map.Add("setOutOfOffice", 2);
                            map.Add("setLunch", 2);
                            map.Add("setBreak", 2);
                            map.Add("setORANGE", 2);
                            map.Add("setDND", 3);
                            map.Add("setMeeting", 3);
                            map.Add("setIllness", 3);
                            map.Add("setVacation", 3);
                            map.Add("setRED", 3);
                            map.Add("setOffline", 4);
                            state_name_map = map;
                        }
                        int result;
                        if (state_name_map.TryGetValue(method, out result)) {
                            switch (result) {
                                // Group 0, which includes setLoggedOut and setGREEN, shows the
                                // idle colour.
                                case 0: idevstate = DCBusylight.PAL_AUDDEV_IDLE; break;
                                case 1: idevstate = DCBusylight.BUSYLIGHT_BLUE; break;
                                case 2: idevstate = DCBusylight.BUSYLIGHT_ORANGE; break;
                                case 3: idevstate = DCBusylight.BUSYLIGHT_RED; break;
                                case 4: idevstate = DCBusylight.BUSYLIGHT_OFF; break;
                            }
                        }
                    }
                    Console.WriteLine("handleTransaction: identified set(" + idevstate + ")");
                    //method="setHeadsetState" 1 == idle, 2 == ring, 3 == dialing, 4 == in call, 5 == muted, 6 == held.
                    // or setXXX()
                    selectDevice(transaction);
                    headset.set_device_state(idevstate);
                    replySuccess(transaction);
                }
                else if (method=="detach") {
                    Console.WriteLine("handleTransaction: identified detach");
                    // Sets the light off and terminates the SDK; headset is cleared, so a new
                    // attach starts the library again.
                    headset.shutdown_lib();
                    headset = null;
                    replySuccess(transaction);
                }
                else {
                    Console.WriteLine("handleTransaction: Command " + method + " is not supported");
                    replyUnknown(transaction);
                }
            }
            catch (Exception x) {
                Console.WriteLine("handleTransaction: " + x.ToString());
            }
            return rc;
        }

        virtual public int handleDeviceEvent(String evname) {
            return 0;
        }
        
        /// <summary>
        /// The first argument is the transaction port; a missing, unparsable or non-positive value
        /// keeps the stdin reader. The second argument is a loopback log port, and redirecting
        /// Console output there sends all later logging as JSON events. Because a light is
        /// initialised here, a later attach finds headset set and replies success without a second
        /// init_lib. An exception from init_lib at this point is not caught.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            int port = 0;
            HeadsetHandler cb = new HeadsetHandler();
            ITransactionReceiver reader = null;
            if (args.Length>0) {
                try {
                    port = Convert.ToInt32(args[0]);
                    if (port>0) {
                        reader = new TransactionReceiver(cb);
                    }
                }
                catch (Exception x) {
                    Console.WriteLine("Main converting port: " + x.ToString());
                }
            }
            if (args.Length>1) {
                try {
                    int logport = Convert.ToInt32(args[1]);
                    if (port>0) {
                        System.IO.TextWriter lws = new JsonLogStreamWriter(logport);
                        Console.SetOut(lws);
                    }
                }
                catch (Exception x) {
                    Console.WriteLine("Main creating logwriter: " + x.ToString());
                }
            }
            if (reader==null) {
                reader = new TransactionStdioReader(cb);
            }
            DCBusylight busylight = new DCBusylight();
            int rc = busylight.init_lib(out cb.headset);
            Console.WriteLine("Busylight instantiated: " + rc);
            cb.serveTransactions(reader, port);
        }
    }
}
