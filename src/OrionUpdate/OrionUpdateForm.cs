using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;
using MitaLor.Orion24.Communications;

namespace OrionUpdate
{
    /// <summary>
    /// The main window: finds an ORION unit on the USB cable, reads its board IDs and sends it the
    /// blocks of an update file. Each job's work sits in a method that returns the text to show.
    /// </summary>
    public partial class OrionUpdateForm : Form
    {
        /// <summary>
        /// Bytes sent with one EEPROM write.
        /// </summary>
        private const int ChunkSize = 512;

        /// <summary>
        /// Wait for the answer to a push to BBM or HDC, in milliseconds.
        /// </summary>
        private const int PushTimeout = 30000;

        /// <summary>
        /// Names of the memory blocks an update file may hold, shown in the status bar.
        /// </summary>
        private static readonly Dictionary<byte, string> BlockNames = new Dictionary<byte, string>
        {
            { MemBlock.HFL_KEY, "HFL_KEY" },
            { MemBlock.RAD, "RAD" },
            { MemBlock.MST, "MST" },
            { MemBlock.HDC, "HDC" },
            { MemBlock.BBM, "BBM" },
        };

        private readonly FTDIDevice device = new FTDIDevice();

        /// <summary>
        /// The blocks of the selected update file in file order: MemBlock id and contents.
        /// </summary>
        private List<KeyValuePair<byte, byte[]>> updateBlocks = new List<KeyValuePair<byte, byte[]>>();

        #region Constructor

        public OrionUpdateForm()
        {
            this.InitializeComponent();
        }

        #endregion

        #region Jobs

        /// <summary>
        /// Lists the attached units and connects to the first one.
        /// </summary>
        /// <returns>The text to show, or null.</returns>
        internal string ScanDevices()
        {
            this.cmbDevices.Items.Clear();
            this.lstBoards.Items.Clear();
            this.device.CloseDevice();
            if (this.device.OpenDevice() <= 0)
            {
                return Messages.ErrUSB;
            }
            this.cmbDevices.Items.AddRange(this.device.GetDeviceNames());
            this.cmbDevices.SelectedIndex = 0;
            return this.ConnectUnit(0);
        }

        /// <summary>
        /// Connects to a listed unit, reads its status and board IDs and writes the head display.
        /// </summary>
        /// <returns>The text to show, or null.</returns>
        internal string ConnectUnit(int index)
        {
            this.lstBoards.Items.Clear();
            if (this.device.ConnectDevice((uint)index) != 0)
            {
                return Messages.ErrWait;
            }
            byte[] status = this.device.SendMessageAndWaitForResponse(SrcDstID.MST, CmdID.STATUS_REQ, SubID.NONE, null);
            if (status == null)
            {
                return Messages.getFailed + "ORION\r\n" + Messages.CheckUSB;
            }
            if (status.Length > 0 && status[0] == 1)
            {
                return Messages.Recovery;
            }
            this.ReadBoardID("MST", SubID.MST_ID);
            this.ReadBoardID("BBM", SubID.BBM_ID);
            this.ReadBoardID("HDC", SubID.HDC_ID);
            this.ShowOnHead(0, HdcMessages.UpdateTitle, HdcMessages.ToPC, HdcMessages.Empty, HdcMessages.Connected);
            return null;
        }

        /// <summary>
        /// Reads an update file and enables Update when it is valid.
        /// </summary>
        /// <returns>The text to show, or null.</returns>
        internal string LoadUpdateFile(string path)
        {
            this.btnUpdate.Enabled = false;
            this.statusLabel.Text = txtStatus.Waiting;
            byte[] file;
            try
            {
                file = File.ReadAllBytes(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return Messages.ErrOpen;
            }
            this.updateBlocks = ParseUpdateFile(file);
            if (this.updateBlocks == null)
            {
                return Messages.Invalid;
            }
            this.statusLabel.Text = txtStatus.FileReady;
            this.btnUpdate.Enabled = true;
            return null;
        }

        /// <summary>
        /// Sends the update file's blocks to the connected unit, reporting progress and status
        /// text to the worker.
        /// </summary>
        /// <returns>txtStatus.Complete, or the txtStatus text of the failure.</returns>
        internal string RunUpdate(BackgroundWorker worker)
        {
            if (!this.updateBlocks.Exists(block => block.Key == MemBlock.MST))
            {
                return txtStatus.NoSW;
            }
            byte[] head = this.device.SendMessageAndWaitForResponse(SrcDstID.MST, CmdID.ADMIN_REQ, SubID.NONE, null);
            if (head == null)
            {
                return txtStatus.HeadType;
            }
            if (head.Length == 0 || (head[0] != SrcDstID.HFL && head[0] != SrcDstID.RAD))
            {
                return txtStatus.HeadID;
            }
            byte otherHead = head[0] == SrcDstID.HFL ? MemBlock.RAD : MemBlock.HFL_KEY;
            List<KeyValuePair<byte, byte[]>> blocks = this.updateBlocks.FindAll(block => block.Key != otherHead);
            long total = 0;
            long written = 0;
            blocks.ForEach(block => total += block.Value.Length);
            int Percent() => (int)(100 * written / Math.Max(total, 1));

            this.ShowOnHead(0, HdcMessages.NewCode, HdcMessages.NoTurnOff, HdcMessages.NoUnplug, HdcMessages.Uploading);
            foreach (KeyValuePair<byte, byte[]> block in blocks)
            {
                string name = BlockNames[block.Key];
                worker.ReportProgress(Percent(), txtStatus.Erasing + name);
                if (this.device.SendMessageAndWaitForResponse(SrcDstID.MST, CmdID.EEPROM_REQ, SubID.EEPROM_ERASE, new byte[] { block.Key }) == null)
                {
                    return txtStatus.EEErase1 + name + txtStatus.EEErase2;
                }
                ushort blockSum = 0;
                ushort answeredSum = 0;
                worker.ReportProgress(Percent(), txtStatus.Writing + name);
                for (int offset = 0; offset < block.Value.Length; offset += ChunkSize)
                {
                    int length = Math.Min(ChunkSize, block.Value.Length - offset);
                    byte[] data = new byte[length + 5];
                    data[0] = block.Key;
                    data[1] = (byte)offset;
                    data[2] = (byte)(offset >> 8);
                    data[3] = (byte)(offset >> 16);
                    data[4] = (byte)(offset >> 24);
                    Array.Copy(block.Value, offset, data, 5, length);
                    byte[] answer = this.device.SendMessageAndWaitForResponse(SrcDstID.MST, CmdID.EEPROM_REQ, SubID.EEPROM_WRITE, data);
                    if (answer == null)
                    {
                        return txtStatus.MsgError;
                    }
                    if (answer.Length < 4)
                    {
                        return txtStatus.NoCheck;
                    }
                    if ((answer[0] | answer[1] << 8) != length)
                    {
                        return txtStatus.BadWrite;
                    }
                    answeredSum = (ushort)(answer[2] | answer[3] << 8);
                    written += length;
                    worker.ReportProgress(Percent(), txtStatus.Writing + name);
                }
                foreach (byte value in block.Value)
                {
                    blockSum += value;
                }
                if (answeredSum != blockSum)
                {
                    return txtStatus.NoMatch;
                }
            }

            string pushFailure = this.PushBlock(worker, MemBlock.BBM, txtStatus.UpdatingBBM, CmdID.BBM_FLASH_REQ, txtStatus.BBMFail)
                ?? this.PushBlock(worker, MemBlock.HDC, txtStatus.UpdatingHDC, CmdID.HDC_FLASH_REQ, txtStatus.HDCFail);
            if (pushFailure != null)
            {
                return pushFailure;
            }
            this.ShowOnHead(3, HdcMessages.Continuing);
            this.device.SendMessageNoResponse(SrcDstID.MST, CmdID.MASTER_RST, SubID.NONE, null);
            this.ShowOnHead(1, HdcMessages.Safely1, HdcMessages.Safely2, HdcMessages.Success);
            return txtStatus.Complete;
        }

        /// <summary>
        /// The box shown when the update has ended with the given status text.
        /// </summary>
        internal static string UpdateEndMessage(string status)
        {
            switch (status)
            {
                case txtStatus.Complete:
                    return Messages.Success;
                case txtStatus.NoSW:
                    return Messages.ErrFile;
                case txtStatus.BBMFail:
                case txtStatus.HDCFail:
                    return Messages.ErrUpdate;
                default:
                    return Messages.ErrRetry;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Splits an update file into its records: a MemBlock id, a 4-byte little-endian length
        /// and that many bytes, to the end of the file.
        /// </summary>
        /// <returns>The blocks, or null when the file is not a valid update file.</returns>
        private static List<KeyValuePair<byte, byte[]>> ParseUpdateFile(byte[] file)
        {
            List<KeyValuePair<byte, byte[]>> blocks = new List<KeyValuePair<byte, byte[]>>();
            int position = 0;
            while (position < file.Length)
            {
                if (file.Length - position < 5 || !BlockNames.ContainsKey(file[position]))
                {
                    return null;
                }
                uint length = (uint)(file[position + 1] | file[position + 2] << 8 | file[position + 3] << 16 | file[position + 4] << 24);
                if (length > file.Length - position - 5)
                {
                    return null;
                }
                byte[] contents = new byte[length];
                Array.Copy(file, position + 5, contents, 0, length);
                blocks.Add(new KeyValuePair<byte, byte[]>(file[position], contents));
                position += 5 + (int)length;
            }
            return blocks.Count > 0 ? blocks : null;
        }

        /// <summary>
        /// Asks the unit to copy a stored block into its board, when the file had that block.
        /// </summary>
        /// <returns>The failure text, or null.</returns>
        private string PushBlock(BackgroundWorker worker, byte block, string status, byte cmd, string failure)
        {
            if (!this.updateBlocks.Exists(item => item.Key == block))
            {
                return null;
            }
            worker.ReportProgress(100, status);
            this.ShowOnHead(3, HdcMessages.Updating);
            return this.device.SendMessageAndWaitForResponse(SrcDstID.MST, cmd, SubID.NONE, null, PushTimeout) == null ? failure : null;
        }

        /// <summary>
        /// Asks a board for its ID and adds the answer, or the failure, to the board list.
        /// </summary>
        private void ReadBoardID(string board, byte sub)
        {
            byte[] id = this.device.SendMessageAndWaitForResponse(SrcDstID.MST, CmdID.ID_REQ, sub, null);
            this.lstBoards.Items.Add(id == null ? Messages.getFailed + board : Encoding.ASCII.GetString(id));
        }

        /// <summary>
        /// Writes lines to the head display, one row each from firstRow on.
        /// </summary>
        private void ShowOnHead(int firstRow, params string[] lines)
        {
            for (int row = 0; row < lines.Length; row++)
            {
                byte[] text = Encoding.ASCII.GetBytes(lines[row] + (char)FontAttr.cFontEOL);
                this.device.SendMessageNoResponse(SrcDstID.HDC, CmdID.HDC_SET_DISPLAY, (byte)(firstRow + row), text);
            }
        }

        /// <summary>
        /// Shows a job's text, if it has one.
        /// </summary>
        private void ShowText(string text)
        {
            if (text != null)
            {
                MessageBox.Show(text, text == Messages.Recovery ? this.Text : Messages.CommErr);
            }
        }

        /// <summary>
        /// Enables the controls that must not be used while an update runs.
        /// </summary>
        private void EnableControls(bool enabled)
        {
            this.btnScan.Enabled = enabled;
            this.cmbDevices.Enabled = enabled;
            this.btnFile.Enabled = enabled;
            this.btnUpdate.Enabled = enabled;
        }

        #endregion

        #region Event handlers

        private void btnScan_Click(object sender, EventArgs e)
        {
            this.ShowText(this.ScanDevices());
        }

        private void cmbDevices_SelectionChangeCommitted(object sender, EventArgs e)
        {
            this.ShowText(this.ConnectUnit(this.cmbDevices.SelectedIndex));
        }

        private void btnFile_Click(object sender, EventArgs e)
        {
            if (this.openFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                this.ShowText(this.LoadUpdateFile(this.openFileDialog.FileName));
            }
        }

        private void btnUpdate_Click(object sender, EventArgs e)
        {
            if (!this.device.Connected)
            {
                this.ShowText(Messages.ErrUSB);
            }
            else if (MessageBox.Show(Messages.Charge, this.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
            {
                this.EnableControls(false);
                this.progressBar.Value = 0;
                this.updateWorker.RunWorkerAsync();
            }
        }

        private void btnAbout_Click(object sender, EventArgs e)
        {
            MessageBox.Show(Messages.aboutREI, this.btnAbout.Text);
        }

        private void updateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = this.RunUpdate((BackgroundWorker)sender);
        }

        private void updateWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.progressBar.Value = e.ProgressPercentage;
            this.statusLabel.Text = (string)e.UserState;
        }

        private void updateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            string status = e.Error == null ? (string)e.Result : e.Error.Message;
            this.statusLabel.Text = status;
            this.EnableControls(true);
            MessageBox.Show(UpdateEndMessage(status), this.Text);
        }

        private void OrionUpdateForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.updateWorker.IsBusy && MessageBox.Show(Messages.Closing, this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
            {
                e.Cancel = true;
                return;
            }
            this.device.CloseDevice();
        }

        #endregion
    }
}
