// STAND-IN: replaces FTDI's D2XX .NET wrapper (FTD2XX_NET), which no package registry serves, with
// only the members FTDIDevice calls. The devices it lists are stand-in ORION units (OrionUnit.cs):
// as many as the environment variable ORION_UNITS says (default 1).
using System;
using System.Collections.Generic;
using System.Threading;

namespace FTD2XX_NET
{
    /// <summary>
    /// The driver wrapper: a device list, one open device, its receive queue and the event that
    /// tells of received characters.
    /// </summary>
    public class FTDI
    {
        /// <summary>
        /// Result of every driver call.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_IO_ERROR,
            FT_OTHER_ERROR
        }

        /// <summary>
        /// Events the driver can signal.
        /// </summary>
        public enum FT_EVENTS : uint
        {
            FT_EVENT_RXCHAR = 1
        }

        /// <summary>
        /// One entry of the device list.
        /// </summary>
        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
        }

        private const string description = "ORION";
        private readonly List<OrionUnit> units = new List<OrionUnit>();
        private readonly Queue<byte> rxQueue = new Queue<byte>();
        private uint attached = 0;
        private uint openIndex = 0;
        private OrionUnit openUnit = null;
        private EventWaitHandle rxEvent = null;
        private readonly string readChunk = Environment.GetEnvironmentVariable("ORION_READ_CHUNK");

        #region Device list

        /// <summary>
        /// Counts the attached units; each one keeps its state while this object lives.
        /// </summary>
        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            string setting = Environment.GetEnvironmentVariable("ORION_UNITS");
            this.attached = string.IsNullOrEmpty(setting) ? 1 : uint.Parse(setting);
            while (this.units.Count < this.attached)
            {
                this.units.Add(new OrionUnit());
            }
            devcount = this.attached;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            for (int index = 0; index < devicelist.Length && index < this.attached; index++)
            {
                devicelist[index] = new FT_DEVICE_INFO_NODE { Description = description };
            }
            return FT_STATUS.FT_OK;
        }

        #endregion

        #region Open and close

        public bool IsOpen
        {
            get { return this.openUnit != null; }
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            if (index >= this.attached)
            {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            lock (this.rxQueue)
            {
                this.rxQueue.Clear();
                this.openIndex = index;
                this.openUnit = this.units[(int)index];
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            lock (this.rxQueue)
            {
                this.rxQueue.Clear();
                this.openUnit = null;
            }
            return FT_STATUS.FT_OK;
        }

        #endregion

        #region Settings of the open device

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = this.IsOpen ? "COM" + (this.openIndex + 1) : "";
            return this.OpenStatus();
        }

        public FT_STATUS GetDescription(out string Description)
        {
            Description = this.IsOpen ? description : "";
            return this.OpenStatus();
        }

        public FT_STATUS SetEventNotification(uint eventmask, EventWaitHandle eventhandle)
        {
            this.rxEvent = eventhandle;
            return this.OpenStatus();
        }

        /// <summary>
        /// The line settings mean nothing to a stand-in unit; they only need an open device.
        /// </summary>
        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            return this.OpenStatus();
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            return this.OpenStatus();
        }

        public FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff)
        {
            return this.OpenStatus();
        }

        #endregion

        #region Data

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            lock (this.rxQueue)
            {
                RxQueue = (uint)this.rxQueue.Count;
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Takes up to numBytesToRead bytes from the receive queue without waiting; ORION_READ_CHUNK,
        /// read when this object is made, caps the bytes one call returns, as when a frame arrives
        /// in several USB packets.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            if (!string.IsNullOrEmpty(this.readChunk))
            {
                numBytesToRead = Math.Min(numBytesToRead, uint.Parse(this.readChunk));
            }
            lock (this.rxQueue)
            {
                for (numBytesRead = 0; numBytesRead < numBytesToRead && this.rxQueue.Count > 0; numBytesRead++)
                {
                    dataBuffer[numBytesRead] = this.rxQueue.Dequeue();
                }
            }
            return this.OpenStatus();
        }

        /// <summary>
        /// Hands the bytes to the open unit, queues its answer and signals the event.
        /// </summary>
        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (!this.IsOpen)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
            byte[] answer = this.openUnit.Receive(dataBuffer, numBytesToWrite);
            numBytesWritten = (uint)numBytesToWrite;
            if (answer.Length > 0)
            {
                lock (this.rxQueue)
                {
                    foreach (byte value in answer)
                    {
                        this.rxQueue.Enqueue(value);
                    }
                }
                if (this.rxEvent != null)
                {
                    this.rxEvent.Set();
                }
            }
            return FT_STATUS.FT_OK;
        }

        #endregion

        private FT_STATUS OpenStatus()
        {
            return this.IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_IO_ERROR;
        }
    }
}
