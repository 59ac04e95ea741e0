using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Pipes;

namespace Peaksimple
{
    /// <summary>
    /// Client for the pipe protocol. Each call fills SendBuffer, sends it and blocks until the
    /// matching reply is stored or TimeOut runs out.
    /// </summary>
    public class PeaksimpleConnector
    {
        private double TimeOutSeconds;
        private NamedPipeClientStream Pipe = null;
        private NamedPipeClientStream PipeRespond = null;

        // Send buffer
        private int SendMessageID = (int)Message.None;
        private int SendLength = 0;
        private byte[] SendBuffer = new byte[1024 + 26];

        //Receive buffer
        private volatile int ResponseMessageID = (int)Message.None;
        private int ResponseLength = 0;
        private byte[] ResponseBuffer = new byte[1024+26];

        // Thread synschronisation
        private volatile bool WaitingForResponse = false;
        // Set while a read is started on PipeRespond and AsyncReceive has not yet ended it.
        private volatile bool ReadPending = false;

        /// <summary>
        /// The id byte carried at position 2 of every request and reply.
        /// </summary>
        private enum Message : byte
        {
            None=0,
            LoadControlFile=1,
            Quit=2,
            IsDataAvailable=3,
            ReadData=4,
            GetRunning=5,
            SetRunning=6,
            GetResultsValue=7,

            Test=28
        }

        public PeaksimpleConnector()
        {
            TimeOutSeconds = 10.0;
        }

        public double TimeOut
        {
            get { return TimeOutSeconds; }
            // Values below 0.1 seconds are ignored and the previous timeout is kept.
            set { if (value >= 0.1) TimeOutSeconds = value; }
        }

        public void Connect()
        {
            Connect(".");
        }

        public void Connect(String serverAddress)
        {
            // Requests go out on one pipe and replies come back on a separate pipe opened for
            // asynchronous reads.
            try
            {
                Disconnect();
                Pipe = new NamedPipeClientStream(serverAddress, "PeaksimplePipe", PipeDirection.Out);
                PipeRespond = new NamedPipeClientStream(serverAddress, "PeaksimplePipeRespond", PipeDirection.In, PipeOptions.Asynchronous);
                // The timeout is given to the pipe in milliseconds, e.g. 10 seconds gives 10000.
                Pipe.Connect((int)(TimeOut * 1000.0));
                PipeRespond.Connect((int)(TimeOut * 1000.0));

                // Send Hello message
                SendBuffer[0] = 0;
                // The one-byte greeting is written straight to the pipe with no length header and
                // no reply is awaited.
                SendLength = 1;
                Pipe.Write(SendBuffer, 0, SendLength);
            }
            catch (System.Exception)
            {
                // Any failure while creating or opening either pipe or sending the greeting is
                // reported as this one type; what was opened is closed.
                Disconnect();
                throw new ConnectionFailedException();
            }
        }

        private void AsyncReceive(IAsyncResult iar) 
        {
            int responseLength;
            // A read still pending when Disconnect closes its pipe ends here with an exception,
            // which must not escape this pool thread.
            try { responseLength = ((NamedPipeClientStream)iar.AsyncState).EndRead(iar); }
            catch (System.Exception) { return; }
            System.Diagnostics.Debug.WriteLine("Bytes read = " + responseLength.ToString());
            // The first two reply bytes hold its total length, low byte first. A reply whose
            // declared length differs from the bytes actually read leaves ResponseMessageID at
            // None, so the waiting caller ends in a timeout.
            ResponseLength = ResponseBuffer[0] + 256 * ResponseBuffer[1];
            if (responseLength == ResponseLength)
            {
                ResponseMessageID = ResponseBuffer[2];
            }
            ReadPending = false;
        }

        private void SendMessageAndWaitForReply()
        {
            DoSendMessageAndWaitForReply(false);
        }

        private void DoSendMessageAndWaitForReply(bool isSilent)
        {
            // Check if all is available to send a message
            if (Pipe == null || PipeRespond == null) throw new NoConnectionException();
            if (!Pipe.IsConnected) throw new NoConnectionException();
            // Only one request may be outstanding, since all calls share SendBuffer,
            // ResponseBuffer and ResponseMessageID. A request that timed out stays outstanding
            // until its late reply is read.
            if (WaitingForResponse || ReadPending) throw new ConnectionBusyException();
            try
            {
                // Must be reset before sending, because the wait loop ends on any nonzero id and
                // would otherwise take a stale id from the previous reply as the answer.
                ResponseMessageID = (int)Message.None;
                WaitingForResponse = true;
                System.Diagnostics.Debug.WriteLine("Sending!");
                // The length takes two bytes, low byte first, as in the replies; only a long
                // control file name needs the high byte.
                SendBuffer[1] = (byte)(SendLength / 256);
                Pipe.Write(SendBuffer, 0, SendLength);
                Pipe.Flush();
                
                // The reply arrives on the second pipe and AsyncReceive runs on another thread;
                // the loop below polls the id it sets.
                ReadPending = true;
                PipeRespond.BeginRead(ResponseBuffer, 0, 1024, AsyncReceive, PipeRespond);

                //Try wait for a certain amount of time
                DateTime SendTime = System.DateTime.Now;
                while (true)
                {
                    // Message ids start at 1, so any value above None means a complete reply was
                    // stored; the read has ended once ReadPending is cleared.
                    if (ResponseMessageID > (int)Message.None && !ReadPending)
                    {
                        // Message Handled
                        break;
                    }
                    TimeSpan duration = System.DateTime.Now - SendTime;
                    // The wait is measured from the send using the TimeOut in effect now.
                    if (duration > TimeSpan.FromSeconds(TimeOut))
                    {
                        WaitingForResponse = false;
                        // In silent mode a timeout just returns, leaving the caller to read
                        // whatever is in the response fields.
                        if (!isSilent) throw (new ConnectionTimeOutException());
                        break;
                    }

                }
                System.Diagnostics.Debug.WriteLine("Message received");

            }
            // A timeout thrown above reaches the caller as it is.
            catch (System.Exception ex) when (!(ex is ConnectionTimeOutException))
            {
                System.Diagnostics.Debug.WriteLine("Could not send: " + ex.ToString());
                WaitingForResponse = false;
                ReadPending = false;
                if (!isSilent) throw (new ConnectionWriteFailedException());
            }

            WaitingForResponse = false;
        }

        public void Disconnect()
        {
            // Closing both pipes lets the server see the client go; later calls find no
            // connection, as before Connect.
            if (Pipe != null) Pipe.Close();
            if (PipeRespond != null) PipeRespond.Close();
            Pipe = null;
            PipeRespond = null;
            ReadPending = false;
        }

        public bool TestCall()
        {
            return DoTestCall(false);
        }


        public bool DoTestCall(bool isSilent)
        {
            // Setup message buffer
            SendLength = 4;
            SendMessageID = (int)Message.Test;
            SendBuffer[0] = (byte)SendLength;
            // Requests use byte 0 for the length and byte 2 for the message id; payload starts at
            // byte 3.
            SendBuffer[2] = (byte)SendMessageID;

            // Fill send buffer with message-specific data
            SendBuffer[3] = 0x11;                // The Controller should return 0x08 if the DLL could open all the dependencies

            // Send message and wait for response
            DoSendMessageAndWaitForReply(isSilent);

            // Silent mode throws for none of the reply checks, and reports whether all passed.
            if (!isSilent)
            {
                if (ResponseLength != 5) throw (new ConnectionResponseLengthException());
                if (ResponseMessageID != SendMessageID) throw (new ConnectionResponseMessageException());
            }

            if (!isSilent)
            {
                if (ResponseBuffer[3] != 0x08) throw (new ConnectionTestCallException());
            }

            return ResponseLength == 5 && ResponseMessageID == SendMessageID && ResponseBuffer[3] == 0x08;
        }

        public short IsDataAvailable(int channel)
        {
            short retVal = 0;

            // Setup message buffer
            SendLength = 4;
            SendMessageID = (int)Message.IsDataAvailable;
            SendBuffer[0] = (byte)SendLength;
            SendBuffer[2] = (byte)SendMessageID;

            // Fill send buffer with message-specific data
            SendBuffer[3] = (byte)channel;                // This is the channel the user wants us to tell if it has any data available

            // Send message and wait for response
            SendMessageAndWaitForReply();

            if (ResponseLength != 5) throw (new ConnectionResponseLengthException());
            if (ResponseMessageID != SendMessageID) throw (new ConnectionResponseMessageException());
            // The count is two little-endian bytes, e.g. 2C 01 gives 300.
            retVal = (short)(ResponseBuffer[3] + 256 * ResponseBuffer[4]);

            return retVal;
        }

        public short ReadData(int channel, out int[] values)
        {
            short retVal = 0;
            values = null;

            // Setup message buffer
            SendLength=4;
            SendMessageID = (int)Message.ReadData;
            SendBuffer[0] = (byte)SendLength;
            SendBuffer[2] = (byte)SendMessageID;

            // Fill send buffer with message-specific data
            SendBuffer[3] = (byte)channel;                // This is the channel the user wants us to read

            // Send message and wait for response
            SendMessageAndWaitForReply();

            if (ResponseMessageID != SendMessageID) throw (new ConnectionResponseMessageException());
            // The payload after the three header bytes holds 4-byte values, e.g. a declared length
            // of 11 gives (11 - 3) / 4 = 2 values.
            retVal = (short)((ResponseLength - 3) / 4);       // The number of valuse read
            values = new int[retVal];
            for (int i = 0; i < retVal; i++)
            {
               // Each value is little-endian starting at byte 3, e.g. bytes 10 00 00 00 give 16.
               values[i] = ResponseBuffer[i*4+3] + 256*ResponseBuffer[i*4+3+1] + 256*256*ResponseBuffer[i*4+3+2] + 256*256*256*ResponseBuffer[i*4+3+3];
            }

            return retVal;          // Return the number of values read (0 if none)
        }

        public bool IsRunning(int channel)
        {
            bool retVal = false;

            // Setup message buffer
            SendLength=4;
            SendMessageID = (int)Message.GetRunning;
            SendBuffer[0] = (byte)SendLength;
            SendBuffer[2] = (byte)SendMessageID;

            // Fill send buffer with message-specific data
            SendBuffer[3] = (byte)channel;                // This is the channel the user wants us to query

            // Send message and wait for response
            SendMessageAndWaitForReply();

            // A GetRunning reply carries one state byte; any nonzero value means running.
            if (ResponseLength != 4) throw (new ConnectionResponseLengthException());
            if (ResponseMessageID != SendMessageID) throw (new ConnectionResponseMessageException());
            retVal = (ResponseBuffer[3] != 0);

            return retVal;
        }
        public void SetRunning(int channel, bool isRunning)
        {
            // Setup message buffer
            SendLength = 5;
            SendMessageID = (int)Message.SetRunning;
            SendBuffer[0] = (byte)SendLength;
            SendBuffer[2] = (byte)SendMessageID;

            // Fill send buffer with message-specific data
            SendBuffer[3] = (byte)channel;                // This is the channel the user wants us to start or stop
            SendBuffer[4] = (byte)(isRunning ? 1 : 0); // Whether the channel should be running

            // Send message and wait for response
            SendMessageAndWaitForReply();

            // A SetRunning reply is only the three-byte header with no payload.
            if (ResponseLength != 3) throw (new ConnectionResponseLengthException());
            if (ResponseMessageID != SendMessageID) throw (new ConnectionResponseMessageException());

        }
        public int LoadControlFile(String controlFileName)
        {
            int retVal = 0;

            // Setup message buffer
            SendMessageID = (int)Message.LoadControlFile;
            Byte[] byteArray = System.Text.Encoding.Unicode.GetBytes(controlFileName);
            byteArray.CopyTo(SendBuffer, 3);

            // Names are sent as UTF-16, two bytes per char, after a three-byte header plus one
            // terminator byte, e.g. "ab" gives 2 * 2 + 3 + 1 = 8.
            SendLength = controlFileName.Length * 2 + 3 + 1;       // 3 for the header, 1 for the null byte
            SendBuffer[controlFileName.Length * 2 + 3] = 0;           // Null terminator
            // The low length byte; the high one is set when the message is sent.
            SendBuffer[0] = (byte)SendLength;
            SendBuffer[2] = (byte)SendMessageID;

            // Send message and wait for response
            SendMessageAndWaitForReply();

            if (ResponseLength != 4) throw (new ConnectionResponseLengthException());
            if (ResponseMessageID != SendMessageID) throw (new ConnectionResponseMessageException());
            // The one-byte result is passed back unchanged.
            retVal = ResponseBuffer[3];

            return retVal;
        }

    }

    // ------------- Exceptions

    public abstract class ConnectionException : System.Exception
    {
        protected ConnectionException()
            : base()
        {
        }
    }

    public class ConnectionFailedException : ConnectionException
    {
        public ConnectionFailedException()
            : base()
        {
        }
    }

    public class NoConnectionException : ConnectionException
    {
        public NoConnectionException()
            : base()
        {
        }
    }

    public class ConnectionBusyException : ConnectionException
    {
        public ConnectionBusyException()
            : base()
        {
        }
    }

    public class ConnectionTimeOutException : ConnectionException
    {
        public ConnectionTimeOutException()
            : base()
        {
        }
    }

    public class ConnectionWriteFailedException : ConnectionException
    {
        public ConnectionWriteFailedException()
            : base()
        {
        }
    }

    public class ConnectionResponseLengthException : ConnectionException
    {
        public ConnectionResponseLengthException()
            : base()
        {
        }
    }

    public class ConnectionResponseMessageException : ConnectionException
    {
        public ConnectionResponseMessageException()
            : base()
        {
        }
    }

    public class ConnectionTestCallException : ConnectionException
    {
        public ConnectionTestCallException()
            : base()
        {
        }
    }


}
