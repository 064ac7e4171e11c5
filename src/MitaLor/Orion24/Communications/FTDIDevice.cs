/*
 * Connects to a USB serial device through the FTDI D2XX driver and exchanges framed, checksummed
 * messages with it. OpenDevice counts the devices and caches their list, GetDeviceNames uses that
 * list, and ConnectDevice opens one device and starts a background worker running ReadData.
 * Senders build frames in Orion2_sendMessage, and callers that expect a reply first register a
 * CallbackInfo in callbackList. The reader thread parses each incoming frame in Orion2_getMessage
 * and signals every registered entry whose opcode and subcode match. callbackList is shared by
 * both threads and is always locked on itself.
 */
using System;
using FTD2XX_NET;
using System.ComponentModel;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using OrionUpdate;

namespace MitaLor.Orion24.Communications
{
    /// <summary>
    /// Represents the interface amongst the base station, the head display controller and the main station.
    /// </summary>
    public class FTDIDevice
    {
        // public and private definitions
        private class CallbackInfo
        {
            public byte opcode;
            public byte subcode;
            public byte[] response;
            public AutoResetEvent mutResponseArrived;

            /// <summary>
            /// A pending request that starts with no response and an unsignalled event. The reader
            /// thread fills response and then sets the event, so a waiter that wakes with response
            /// still null has timed out or was never matched.
            /// </summary>
            public CallbackInfo(byte opcode, byte subcode)
            {
                this.opcode = opcode;
                this.subcode = subcode;
                this.response = null;
                this.mutResponseArrived = new AutoResetEvent(false);
            }
        }


        /// <summary>
        /// Holds one parsed incoming frame, in wire order after the two preamble bytes. len is
        /// little-endian on the wire, and checksum is the 16-bit wrapping sum of the header and
        /// data bytes.
        /// </summary>
        public struct Orion24Message
        {
            public byte   dst;
            public byte   src;
            public byte   cmd;
            public byte   sub;
            public ushort len;
            public byte[] data;
            public UInt16 checksum;
        }

        /// <summary>
        /// Requests awaiting replies, guarded by lock(callbackList) in both the sending methods and
        /// the reader thread.
        /// </summary>
        private List<CallbackInfo> callbackList;
        private bool open = false;
        private FTDI myFtdiDevice;
        /// <summary>
        /// Filled only by OpenDevice, and GetDeviceNames indexes it, so OpenDevice must run first.
        /// </summary>
        private FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = null;
        private AutoResetEvent receivedDataEvent;
        private BackgroundWorker dataReceivedHandler;
        private const byte preamble1 = 0x82;
        private const byte preamble2 = 0x8A;
        private uint ftdiDeviceCount = 0;

        #region Constructor

        /// <summary>
        /// Constructor of FTDIDevice class.
        /// </summary>
        public FTDIDevice()
        {
            this.callbackList = new List<CallbackInfo>();
            this.open = false; 
            this.myFtdiDevice = new FTDI();
            this.receivedDataEvent = new AutoResetEvent(false);
            this.dataReceivedHandler = new System.ComponentModel.BackgroundWorker();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the number of devices
        /// 
        /// -1 Means that the driver think there are devices but cannot tell you the quantity.
        /// 0 Means that there are no devices to be used.
        /// >0 where the number represents the quantity of devices available.
        /// </summary>
        /// <returns></returns>
        public int OpenDevice()
        {
            this.ftdiDeviceCount = 0;

            // Any driver failure is reported as -1 without touching ftdiDeviceList.
            if (this.myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount) != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }

            if (this.ftdiDeviceCount == 0)
            {
                return 0;
            }

            // The array is sized from the count just read, so it matches what GetDeviceNames later
            // loops over.
            this.ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];
            this.myFtdiDevice.GetDeviceList(ftdiDeviceList);

            return (int)this.ftdiDeviceCount;
        }

        /// <summary>
        /// Closes the ftdi part of the communications.
        /// </summary>
        public void CloseDevice()
        {
            // Closing the handle does not stop the ReadData worker, which stays blocked on
            // receivedDataEvent.
            if (this.myFtdiDevice.IsOpen == true)
            {
                this.myFtdiDevice.Close();
            }
            this.open = false;
        }

        /// <summary>
        /// Gets whether the device is connected.
        /// </summary>
        public bool Connected
        {
            get { return this.open;  }
        }

        public int     ConnectDevice(uint listIndex)
        {
            // Check if the port is already open.  If it is, close it.
            this.CloseDevice();

            // Returns -1 with open left false. The later failures return -2, -3 or -4 after open
            // is already true and the reader has started.
            if (this.myFtdiDevice.OpenByIndex(listIndex) != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }
            this.open = true;
            // The driver sets receivedDataEvent whenever bytes arrive, which is what wakes
            // ReadData.
            myFtdiDevice.SetEventNotification((uint)FTDI.FT_EVENTS.FT_EVENT_RXCHAR, receivedDataEvent);
            // The handler is removed before it is added, so however often this runs the worker
            // runs ReadData once.
            this.dataReceivedHandler.DoWork -= new DoWorkEventHandler(this.ReadData);
            this.dataReceivedHandler.DoWork += new DoWorkEventHandler(this.ReadData);
            // The worker may already be running from an earlier connection, and calling
            // RunWorkerAsync while it is busy would throw.
            if (!this.dataReceivedHandler.IsBusy) { this.dataReceivedHandler.RunWorkerAsync(); }

            // A fixed 115200 baud, and the device must use the same rate.
            if (myFtdiDevice.SetBaudRate(115200) != FTDI.FT_STATUS.FT_OK)
            {
                return -2;
            }
            // Sets 8 data bits, with the driver constants 0 meaning one stop bit and no parity.
            if (myFtdiDevice.SetDataCharacteristics(8, 0, 0) != FTDI.FT_STATUS.FT_OK)
            {
                return -3;
            }
            // A mode of 0x0000 turns flow control off, so the XON/XOFF characters 0x11 and 0x13
            // are passed but have no effect.
            if (myFtdiDevice.SetFlowControl(0x0000, 0x11, 0x13) != FTDI.FT_STATUS.FT_OK)
            {
                return -4;
            }

            return 0;
        }

        /// <summary>
        /// Opens and closes the shared FTDI handle for each device, so it belongs before
        /// ConnectDevice. Each entry has the form "description (COMx)".
        /// </summary>
        public string[] GetDeviceNames()
        {
            uint ftdiDeviceCount = 0;
            uint index = 0;

            List<string> strList = new List<string>();

            if (this.myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount) == FTDI.FT_STATUS.FT_OK)
            {
                for (index = 0; index < ftdiDeviceCount; index++)
                {
                    string comPort = "";
                    // Only a failed open on the last index shows the dialog and returns the names
                    // gathered so far. A failed open on an earlier index still goes on to query
                    // that device.
                    if (myFtdiDevice.OpenByIndex(index) != FTDI.FT_STATUS.FT_OK && index == ftdiDeviceCount - 1)
                    {
                        MessageBox.Show("Failed to find a serial device. Please make sure the cable is properly attached and the ORION is turned on.", "Communication Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return strList.ToArray();
                    }

                    myFtdiDevice.GetCOMPort(out comPort);
                    string strDesc;
                    myFtdiDevice.GetDescription(out strDesc);

                    strList.Add(ftdiDeviceList[index].Description + " (" + comPort + ")");

                    myFtdiDevice.Close();
                }
            }

            return strList.ToArray();
        }


        /// <summary>
        /// Send a message to a device and wait for an answer.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="opcode"></param>
        /// <param name="sub"></param>
        /// <param name="data"></param>
        public byte[] SendMessageAndWaitForResponse(byte target, byte opcode, byte sub, byte[] data)
        {
            // The entry is registered before the frame is sent, so a reply that arrives at once
            // still finds a waiter.
            CallbackInfo info = new CallbackInfo(opcode, sub);

            lock (this.callbackList)
            {
                this.callbackList.Add(info);
            }

            if (data != null)
            {
                this.Orion2_sendMessage(target, opcode, sub, (ushort)data.Length, data);
            }
            else this.Orion2_sendMessage(target, opcode, sub, 0, null);

            // Waits at most 2000 ms. The return value is ignored, and a timeout shows up as a null
            // response.
            info.mutResponseArrived.WaitOne(2000, false);

            lock (this.callbackList)
            {
                // Removing the entry under the lock stops the reader from matching it afterwards.
                // The event is closed only after that removal.
                this.callbackList.Remove(info);
            }
            info.mutResponseArrived.Close();
            return info.response;
        }

        /// <summary>
        /// Works the same as the overload above, but waits for timeout milliseconds instead of the
        /// fixed 2000.
        /// </summary>
        public byte[] SendMessageAndWaitForResponse(byte target, byte opcode, byte sub, byte[] data, int timeout)
        {
            CallbackInfo info = new CallbackInfo(opcode, sub);

            lock (this.callbackList)
            {
                this.callbackList.Add(info);
            }

            if (data != null)
            {
                this.Orion2_sendMessage(target, opcode, sub, (ushort)data.Length, data);
            }
            else this.Orion2_sendMessage(target, opcode, sub, 0, null);

            info.mutResponseArrived.WaitOne(timeout, false);

            lock (this.callbackList)
            {
                this.callbackList.Remove(info);
            }
            info.mutResponseArrived.Close();
            return info.response;
        }

        /// <summary>
        /// Used to send a message to the Orion without waiting for a response.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="opcode"></param>
        /// <param name="sub"></param>
        /// <param name="data"></param>
        public FTD2XX_NET.FTDI.FT_STATUS SendMessageNoResponse(byte target, byte opcode, byte sub, byte[] data)
        {
            // Returns the driver status from the write, or FT_IO_ERROR if fewer bytes than the
            // frame length were written.
            FTD2XX_NET.FTDI.FT_STATUS ret = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;

            if (data != null)
            {
                ret = this.Orion2_sendMessage(target, opcode, sub, (ushort)data.Length, data);

            }
            else ret = this.Orion2_sendMessage(target, opcode, sub, 0, null);

            return ret;
        }


        #endregion




        #region Private Methods

        //  Used to get data from PC UART

        private void ReadData(object pSender, DoWorkEventArgs pEventArgs)
        {
            uint bytesToRead = 0;
            // Runs for the life of the worker. It ends only when GetRxBytesAvailable fails, and
            // the next ConnectDevice then restarts it because IsBusy is false.
            while (true)
            {
                receivedDataEvent.WaitOne();
                if (this.myFtdiDevice.GetRxBytesAvailable(ref bytesToRead) != FTDI.FT_STATUS.FT_OK)
                {
                    MessageBox.Show("ORION failed on GetRxBytesAvailable", "Protocol Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                
                // bytesToRead is unsigned, so this only catches zero. Such wakeups happen when an
                // earlier call already drained the buffer.
                if (bytesToRead <= 0) 
                { continue; } 
                else
                { this.Orion2_getMessage(); }
            }
        }

        /// <summary>
        /// Reads a frame laid out as 0x82 0x8A dst src cmd sub lenLo lenHi data[len] sumLo sumHi.
        /// It verifies the checksum and hands the data to every matching waiter. A frame that fails
        /// any check is dropped, and its waiters time out with null.
        /// </summary>
        private FTDI.FT_STATUS Orion2_getMessage()
        {
            uint bytesToRead = 0;
            byte[] messageBody = new byte[1024];
            byte[] checkSum = new byte[2];
            uint bytesRead = 0;
            ushort tempChecksum = 0;
            Orion24Message message;
            message = new Orion24Message();
            byte[] byteBuffer = new byte[8];
            uint bytesRecieved = 0;
            uint tries = 0;

            myFtdiDevice.GetRxBytesAvailable(ref bytesToRead);
            // Polls once a second for up to 100 seconds, and after that reports the device as not
            // found.
            while (bytesToRead <= 0 && tries < 100)
            {
                System.Threading.Thread.Sleep(1000);
                tries++;
                myFtdiDevice.GetRxBytesAvailable(ref bytesToRead);
            }


            if (tries >= 100)
            {
                MessageBox.Show("ORION not responding, please check unit, port and connection", "Communication Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;
            }


            // byteBuffer starts zeroed, so the loop always runs once. It discards single bytes
            // until 0x82 is read or no more bytes are reported.
            while (byteBuffer[0] != preamble1 && bytesToRead > 0)
            {
                myFtdiDevice.GetRxBytesAvailable(ref bytesToRead);
                myFtdiDevice.Read(byteBuffer, 1, ref bytesRead);
            }

            if (byteBuffer[0] != preamble1)
            {
                // not found yet so return
                return FTDI.FT_STATUS.FT_IO_ERROR;
            }
            // found so check the second char
            myFtdiDevice.Read(byteBuffer, 1, ref bytesRead);

            if (byteBuffer[0] != preamble2)
            {
                return FTDI.FT_STATUS.FT_IO_ERROR;
            }

            // Read may return fewer bytes than requested, so each loop gathers the 6 header bytes
            // and then the data in pieces until the count is reached.
            while (bytesRecieved < 6)
            {
                myFtdiDevice.Read(messageBody, 6 - bytesRecieved, ref bytesRead);
                Array.Copy(messageBody, 0, byteBuffer, bytesRecieved, bytesRead);
                bytesRecieved += bytesRead;
            }
            message.dst = byteBuffer[0];
            tempChecksum += byteBuffer[0];
            message.src = byteBuffer[1];
            tempChecksum += byteBuffer[1];
            message.cmd = byteBuffer[2];
            tempChecksum += byteBuffer[2];
            message.sub = byteBuffer[3];
            tempChecksum += byteBuffer[3];
            // Little-endian, so the bytes 0x10 then 0x02 give len 0x0210 = 528.
            message.len = (ushort)(byteBuffer[4] | (byteBuffer[5] << 8));
            tempChecksum += byteBuffer[4];
            tempChecksum += byteBuffer[5];
            bytesRecieved = 0;
            message.data = new byte[message.len];

            while (bytesRecieved < (message.len))
            {
                myFtdiDevice.Read(messageBody, message.len - bytesRecieved, ref bytesRead);
                Array.Copy(messageBody, 0, message.data, bytesRecieved, bytesRead);
                bytesRecieved += bytesRead;
            }

            for (int index = 0; index < message.len; index++)
            {
                tempChecksum += message.data[index];
            }
            bytesRecieved = 0;
            while (bytesRecieved < 2)
            {
                myFtdiDevice.Read(byteBuffer, 2 - bytesRecieved, ref bytesRead);
                Array.Copy(byteBuffer, 0, checkSum, bytesRecieved, bytesRead);
                bytesRecieved += bytesRead;
            }
            // save the checksum
            message.checksum = (ushort)(checkSum[0] | (checkSum[1] << 8));
            // The sum wraps at 16 bits, so a sum of 0x1_0005 is stored as 0x0005. On a mismatch
            // the frame is dropped with a dialog.
            if (tempChecksum != message.checksum)
            {
                MessageBox.Show("Upgrade failed checksum test. Please check connections, rescan and try again");
                return FTDI.FT_STATUS.FT_OTHER_ERROR;
            }
            lock (callbackList)
            {
                for (int index = 0; index < callbackList.Count; index++)
                {
                    // A STATUS_RSP frame matches any waiter registered with STATUS_REQ whatever
                    // its subcode, while other replies need both cmd and sub to match. Every match
                    // gets the same data array.
                    if ( (message.cmd == CmdID.STATUS_RSP && callbackList[index].opcode == CmdID.STATUS_REQ) || (callbackList[index].opcode == message.cmd && callbackList[index].subcode == message.sub))
                    {
                        callbackList[index].response = message.data;
                        callbackList[index].mutResponseArrived.Set();
                    }

                }
            }
            return FTDI.FT_STATUS.FT_OK;

        }

        /// <summary>
        /// Builds a frame of len+10 bytes with src always SrcDstID.USB. body must hold at least len
        /// bytes. For example, dst 0x48, cmd 0, sub 0 and len 0 give 82 8A 48 44 00 00 00 00 8C 00,
        /// with checksum 0x48+0x44 = 0x8C.
        /// </summary>
        private FTDI.FT_STATUS Orion2_sendMessage(byte dst, byte cmd, byte sub, ushort len, byte[] body)
        {
            FTDI.FT_STATUS ret = FTDI.FT_STATUS.FT_OK;

            byte[] buffer;
            int index;
            uint bytesWritten = 0;
            ushort checkSum = 0;

            buffer = new byte[len + 10];

            buffer[0] = preamble1;
            buffer[1] = preamble2;
            buffer[2] = dst;
            checkSum += dst;
            buffer[3] = SrcDstID.USB;
            checkSum += SrcDstID.USB;
            buffer[4] = cmd;
            checkSum += cmd;
            buffer[5] = sub;
            checkSum += sub;
            // The length goes low byte first, which is the order Orion2_getMessage expects for
            // incoming frames.
            buffer[6] = (byte)(len & 0x00FF);
            checkSum += buffer[6];
            buffer[7] = (byte)(len >> 8);
            checkSum += buffer[7];
            for (index = 0; index < len; index++)
            {
                buffer[index + 8] = body[index];
                checkSum += body[index];
            }

            // The checksum is also sent low byte first, after the body. The preamble bytes are not
            // part of the sum.
            buffer[len + 8] = (byte)(checkSum & 0x00FF);
            buffer[len + 9] = (byte)(checkSum >> 8);

            ret = this.myFtdiDevice.Write(buffer, len + 10, ref bytesWritten);
            if (ret != FTDI.FT_STATUS.FT_OK)
            {
                return ret;
            }

            if (bytesWritten != len + 10)
            {
                return FTDI.FT_STATUS.FT_IO_ERROR;
            }

            return FTDI.FT_STATUS.FT_OK;

        }//           SendMessage

        #endregion



    }
}
