/*
 * Declares the contracts that link the transaction handler, the receivers that read requests and
 * send replies, and the device driver that shows states. Methods return int codes; the
 * implementations use negative values for errors.
 */
using System;

namespace RALNEZO {

    public interface IDeviceEventHandler {
        int handleDeviceEvent(String evname);
    }
    
    public interface IHeadset {
        // instantiation
        int init_lib(out IHeadset inst);
        // configure devices
        int select_device(String input, String output);
        int set_device_state(int state);
        int set_callback(IDeviceEventHandler cb);

        // hack support to route ringing tones from speaker instead of default ear-piece
        int set_ringing_to_speaker(int flag);

        // finish
        void shutdown_lib();
    }

    public interface ITransactionHandler {
        /// <summary>
        /// start and lim bound the transaction inside s, and lim -1 means up to the end.
        /// </summary>
        int handleTransaction(String s, int start=0, int lim=-1);
    }

    public interface ITransactionReceiver {
        int openConnection(int remotePort);
        int receiveBytes(Byte[] buf, int nbytes);
        int receiveTransactionRequests();
        int extractTransactionRequest(Byte[] buf, int nbytes);
        int trimBufferHead(Byte[] buf, int nbytes, int consumed);
        int reply(Byte[] buf, int len, bool finalmsg);
        int reply(String buf, bool finalmsg);
        int closeConnection();
    }
}
