/*
 * Reads XML transaction requests either line by line from standard input or from a loopback TCP
 * socket. Each complete transaction element is cut out and passed to the handler, and the reply
 * goes back on the same channel. The stdin reader prints replies to the console. The socket reader
 * extends it: it sends replies over the socket and receives asynchronously while a Windows Forms
 * message loop holds the calling thread in receiveTransactionRequests. Both use
 * extractTransactionRequest, which returns how many characters to drop from the accumulated text
 * and pauses after each handled request.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RALNEZO
{
    // Stdio version
    public class TransactionStdioReader : ITransactionReceiver {

        protected ITransactionHandler transactionHandler = null;

        public TransactionStdioReader(ITransactionHandler cb) {
            transactionHandler = cb;
        }
        
        virtual public int openConnection(int remotePort) {
            return 0;
        }

        /// <summary>
        /// Copies at most nbytes of the line's UTF-8 bytes into buf but returns the full length,
        /// which can exceed nbytes; the newline is not included, and an empty line reads as 0.
        /// </summary>
        virtual public int receiveBytes(Byte[] buf, int nbytes) {
            int n = 0;
            String line = Console.ReadLine();
            if (!String.IsNullOrEmpty(line)) {
                Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(line);
                n = bytes.Length;
                for (int i=0; i<n && i<nbytes; i++) { 
                    buf[i] = bytes[i];
                }
            }
            return n;
        }

        virtual public int receiveTransactionRequests() {
            String buf = "";
            String line;
            // Lines are joined without newlines, so an element spread over several lines is
            // rebuilt into one string; the loop ends at end of input.
            while ((line = Console.ReadLine()) != null) {
                buf += line;
                int n;
                while ((n=extractTransactionRequest(buf))>0) {
                    buf = buf.Substring(n);
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns 0 until buf holds a closing tag. Otherwise consumed runs past
        /// &lt;/transaction&gt; (14 characters) and any whitespace after it. For example,
        /// "&lt;transaction a&gt;x&lt;/transaction&gt;  &lt;tr" finds the tag at 16, so end is 30,
        /// then 32 after the two spaces; "&lt;tr" is kept. Text before the opening tag is consumed
        /// as well, and if no opening tag comes before the end, the text is consumed but nothing is
        /// handled.
        /// </summary>
        virtual public int extractTransactionRequest(String buf) {
            int consumed = 0;
            int end;
            if ((end=buf.IndexOf("</transaction>"))<0) {
                return 0;
            }
            end += 14;
            while (end<buf.Length && Char.IsWhiteSpace(buf, end)) end ++;
            consumed = end;
            int start;
            if ((start=buf.IndexOf("<transaction"))>=0) {
                if (start<end) {
                    int n = end - start;
                    String transaction = buf.Substring(start, n);
                    Console.WriteLine("extractTransactionRequest: "+transaction);
                    transactionHandler.handleTransaction(transaction);
                    delayAfterTransaction();
                }
            }
            return consumed;
        }

        /// <summary>
        /// Decodes only the first nbytes; a multi-byte character cut off at the end becomes a
        /// replacement character.
        /// </summary>
        virtual public int extractTransactionRequest(Byte[] buf, int nbytes) {
            String str = System.Text.Encoding.UTF8.GetString(buf, 0, nbytes);
            return this.extractTransactionRequest(str);
        }

        /// <summary>
        /// Moves the unconsumed tail to the front and returns its length. For example, nbytes 10
        /// and consumed 4 move bytes 4 to 9 down to 0 to 5 and return 6; a consumed value above
        /// nbytes copies nothing and returns 0.
        /// </summary>
        virtual public int trimBufferHead(Byte[] buf, int nbytes, int consumed) {
            int len = nbytes - consumed;
            for (int i=0; i<len; i++) {
                buf[i] = buf[consumed+i];
            }
            return len>0 ? len : 0;
        }

        virtual public int reply(String buf, bool finalmsg) {
            Console.WriteLine("reply(final="+finalmsg+"): " + buf);
            return 0;
        }

        virtual public int reply(Byte[] buf, int len, bool finalmsg) {
            String str = System.Text.Encoding.UTF8.GetString(buf, 0, len);
            return this.reply(str,finalmsg);
        }

        /// <summary>
        /// Pauses 2.5 seconds after each handled request; the socket reader shortens this to 10 ms.
        /// </summary>
        virtual protected void delayAfterTransaction() {
            System.Threading.Thread.Sleep(2500);
        }

        virtual public int closeConnection() {
            return 0;
        }
        
    }

    public class TransactionReceiver : TransactionStdioReader, ITransactionReceiver {

        protected Socket socket = null;
        /// <summary>
        /// Decoded text not yet consumed as complete transactions, kept between callbacks.
        /// </summary>
        private String buf = "";
        private Byte[] bytes = null;
        /// <summary>
        /// A single decoder for the connection keeps its state across reads.
        /// </summary>
        private System.Text.Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();
        /// <summary>
        /// Set by a final reply and checked only after the current chunk has been processed.
        /// </summary>
        private bool terminate = false;
        
        public TransactionReceiver(ITransactionHandler cb)
        : base(cb) {
        }
        
        /// <summary>
        /// Connects to loopback as a client and returns -1 on failure, so serveTransactions skips
        /// reading.
        /// </summary>
        public override int openConnection(int remotePort) {
            int rc = -1;
            try {
                IPAddress ipAddress = IPAddress.Loopback;
                IPEndPoint remoteEP = new IPEndPoint(ipAddress, remotePort);
                Socket sender = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                sender.Connect(remoteEP);
                Console.WriteLine("openConnection: connected " + remoteEP.ToString());
                socket = sender;
                rc = 0;
            }
            catch (Exception x) {
                Console.WriteLine("openConnection: " + x.ToString());
            }
            return rc;
        }
        
        public override int receiveBytes(Byte[] buf, int nbytes) {
            int count = 0;
            try {
                count = socket.Receive(buf, 0, nbytes, SocketFlags.None);
            }
            catch (Exception x) {
                Console.WriteLine("receiveBytes: " + x.ToString());
            }
            return count;
        }

        /// <summary>
        /// Starts the first asynchronous read into a 1000-byte buffer, then runs a message loop on
        /// this thread; the call returns only after Application.Exit is called from the receive
        /// path or the loop throws.
        /// </summary>
        public override int receiveTransactionRequests() {
            bytes = new byte[1000];
            buf = "";
            try {
                socket.BeginReceive(
                                 bytes, 0, bytes.Length, SocketFlags.None,
                                 new AsyncCallback(ReceiveCallback), this);
                Application.Run();
            }
            catch (Exception x) {
                Console.WriteLine("receiveTransactionRequests: " + x.ToString());
            }
            return 0;
        }

        /// <summary>
        /// A failed EndReceive becomes -1, which ends the connection just as 0 from a closed peer
        /// does.
        /// </summary>
        private static void ReceiveCallback( IAsyncResult ar ) {
            try {
                TransactionReceiver receiver = (TransactionReceiver)ar.AsyncState;
                Socket handler = receiver.socket;

                // Read data from the remote device.
                int bytesRead = 0;
                try {
                   bytesRead = handler.EndReceive(ar);
                }
                catch (Exception) {
                   bytesRead = -1;
                }
                receiver.onBytesReceived(bytesRead);
            }
            catch (Exception x) {
                Console.WriteLine(x.ToString());
            }
        }

        private void onBytesReceived(int bytesRead) {
            try {
                Socket handler = this.socket;
                Console.WriteLine("Received {0} bytes", bytesRead);
                if (bytesRead > 0) {
                    // There  might be more data, so store the data received so far.
                    // The decoder keeps a character split between two reads until its last bytes come.
                    char[] chars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(bytesRead)];
                    buf += new String(chars, 0, decoder.GetChars(bytes, 0, bytesRead, chars, 0));
                    int consumed;
                    while ((consumed = extractTransactionRequest(buf))>0) {
                        buf = buf.Substring(consumed);
                    }
                }

                // Each read is started from the previous callback, so only one receive is
                // outstanding at a time.
                if (bytesRead>0 && !terminate) {
                    //  Get the rest of the data.
                    handler.BeginReceive(bytes,0,bytes.Length,SocketFlags.None,
                        new AsyncCallback(ReceiveCallback), this);
                }
                else {
                    // Exiting the message loop lets receiveTransactionRequests return to
                    // serveTransactions.
                    closeConnection();
                    Application.Exit();
                }
            }
            catch (Exception x) {
                Console.WriteLine(x.ToString());
            }
        }

        public override int reply(String buf, bool finalmsg) {
            Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(buf);
            return reply(bytes, bytes.Length, finalmsg);
        }

        public override int reply(Byte[] buf, int len, bool finalmsg) {
            int rc = 0;
            try {
                // Returns the byte count Send reports, or 0 when it throws; terminate is still set
                // for a final message even if the send failed.
                rc = socket.Send(buf, 0, len, SocketFlags.None);
            }
            catch (Exception x) {
                Console.WriteLine("reply: " + x.ToString());
            }
            if (finalmsg) {
                terminate = true;
            }
            return rc;
        }
        
        override protected void delayAfterTransaction() {
            System.Threading.Thread.Sleep(10);
        }

        override public int closeConnection() {
            Socket sender = this.socket;
            // Cleared first, so a second call finds null and does nothing.
            this.socket = null;
            if (sender!=null) {
                // Shutdown throws on a connection the peer has reset; the socket is closed anyway.
                try {
                    sender.Shutdown(SocketShutdown.Both);
                }
                catch (Exception) {
                }
                sender.Close();
            }
            return 0;
        }

    }
}
