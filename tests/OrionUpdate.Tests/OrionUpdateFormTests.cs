/*
 * Tests the update window through its internal members: environment variables pick the number of
 * units, recovery mode and read chunk before each form is built. A scan fills the device list and
 * board IDs, then update files are loaded and parsed, and the update runs synchronously on the
 * calling thread. Most tests scan before loading a file, and the update tests re-scan afterwards
 * to see what was written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using OrionUpdate;
using Xunit;

// The stand-in unit is set through environment variables, which all tests share.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OrionUpdate.Tests
{
    /// <summary>
    /// The window's jobs, run against the stand-in ORION unit behind stubs/FTD2XX_NET.
    /// </summary>
    public class OrionUpdateFormTests
    {
        private static OrionUpdateForm NewForm(int units, bool recovery, string readChunk = null)
        {
            // Every variable is set on each call, and a null value removes it, so nothing left by
            // an earlier test carries over into the next form.
            Environment.SetEnvironmentVariable("ORION_UNITS", units.ToString());
            Environment.SetEnvironmentVariable("ORION_RECOVERY", recovery ? "1" : null);
            Environment.SetEnvironmentVariable("ORION_READ_CHUNK", readChunk);
            return new OrionUpdateForm();
        }

        private static string[] Boards(OrionUpdateForm form)
        {
            // Cast throws if the list ever holds anything but strings.
            return form.lstBoards.Items.Cast<string>().ToArray();
        }

        /// <summary>
        /// Writes an update file of records: id, 4-byte little-endian length, contents.
        /// </summary>
        private static string UpdateFile(params KeyValuePair<byte, byte[]>[] records)
        {
            // BinaryWriter writes the int length as four little-endian bytes, so Block(MST, "MST",
            // 3) becomes the id, 03 00 00 00 and then 'M','S','T': eight bytes. The caller deletes
            // the temp file.
            string path = Path.GetTempFileName();
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                foreach (KeyValuePair<byte, byte[]> record in records)
                {
                    writer.Write(record.Key);
                    writer.Write(record.Value.Length);
                    writer.Write(record.Value);
                }
            }
            return path;
        }

        private static KeyValuePair<byte, byte[]> Block(byte id, string text, int length)
        {
            // The text is copied to the front and the rest stays zero, so a text longer than
            // length makes CopyTo throw.
            byte[] contents = new byte[length];
            Encoding.ASCII.GetBytes(text).CopyTo(contents, 0);
            return new KeyValuePair<byte, byte[]>(id, contents);
        }

        private static string RunUpdate(OrionUpdateForm form)
        {
            // The worker is never started, so no worker events fire. Progress reporting is
            // switched on because ReportProgress throws when it is off.
            return form.RunUpdate(new BackgroundWorker { WorkerReportsProgress = true });
        }

        /// <summary>
        /// Both read chunk settings must give the same IDs. Connecting to the second unit must
        /// leave the board list unchanged.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("4")]
        public void StartAndScanListTheUnitsAndReadTheBoardIDs(string readChunk)
        {
            using (OrionUpdateForm form = NewForm(2, false, readChunk))
            {
                Assert.Equal(txtStatus.Waiting, form.statusLabel.Text);
                Assert.Null(form.ScanDevices());
                Assert.Equal(new[] { "ORION (COM1)", "ORION (COM2)" }, form.cmbDevices.Items.Cast<string>());
                Assert.Equal(new[] { "MST 1.00", "BBM 1.00", "HDC 1.00" }, Boards(form));
                Assert.Null(form.ConnectUnit(1));
                Assert.Equal(new[] { "MST 1.00", "BBM 1.00", "HDC 1.00" }, Boards(form));
            }
        }

        [Fact]
        public void ScanWithoutUnitSaysErrUSB()
        {
            using (OrionUpdateForm form = NewForm(0, false))
            {
                Assert.Equal(Messages.ErrUSB, form.ScanDevices());
                Assert.Empty(form.cmbDevices.Items);
            }
        }

        [Fact]
        public void ScanOfUnitInRecoverySaysRecoveryAndReadsNoIDs()
        {
            using (OrionUpdateForm form = NewForm(1, true))
            {
                Assert.Equal(Messages.Recovery, form.ScanDevices());
                Assert.Empty(form.lstBoards.Items);
            }
        }

        [Fact]
        public void UpdateWritesEveryBlockAndRescanShowsTheNewIDs()
        {
            using (OrionUpdateForm form = NewForm(1, true))
            {
                Assert.Equal(Messages.Recovery, form.ScanDevices());
                // After the update, the rescan shows "HDC 2.00", so the ID read stops at the first
                // zero byte and "trailing" is never shown.
                string path = UpdateFile(
                    Block(MemBlock.MST, "MST 2.00", 1300),
                    Block(MemBlock.BBM, "BBM 2.00", 700),
                    Block(MemBlock.HDC, "HDC 2.00\0trailing", 40),
                    Block(MemBlock.RAD, "radiation head", 30),
                    Block(MemBlock.HFL_KEY, "laser head keys", 20));
                Assert.Null(form.LoadUpdateFile(path));
                Assert.Equal(txtStatus.FileReady, form.statusLabel.Text);
                Assert.True(form.btnUpdate.Enabled);

                string status = RunUpdate(form);

                Assert.Equal(txtStatus.Complete, status);
                Assert.Equal(Messages.Success, OrionUpdateForm.UpdateEndMessage(status));
                // A null result here shows the unit has left recovery after the update.
                Assert.Null(form.ScanDevices());
                Assert.Equal(new[] { "MST 2.00", "BBM 2.00", "HDC 2.00" }, Boards(form));
                File.Delete(path);
            }
        }

        [Fact]
        public void UpdateFileWithoutMSTBlockEndsWithNoSW()
        {
            using (OrionUpdateForm form = NewForm(1, false))
            {
                Assert.Null(form.ScanDevices());
                // The file holds no MST block, so the update reports NoSW.
                string path = UpdateFile(Block(MemBlock.BBM, "BBM 2.00", 10));
                Assert.Null(form.LoadUpdateFile(path));

                string status = RunUpdate(form);

                Assert.Equal(txtStatus.NoSW, status);
                Assert.Equal(Messages.ErrFile, OrionUpdateForm.UpdateEndMessage(status));
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData(new byte[0])]
        [InlineData(new byte[] { 0x51, 1, 0, 0, 0, 7 })]
        [InlineData(new byte[] { MemBlock.MST, 2, 0, 0, 0, 7 })]
        [InlineData(new byte[] { MemBlock.MST, 1, 0, 0, 0, 7, MemBlock.BBM, 0 })]
        public void InvalidUpdateFileIsRefused(byte[] contents)
        {
            using (OrionUpdateForm form = NewForm(1, false))
            {
                string path = Path.GetTempFileName();
                File.WriteAllBytes(path, contents);
                // A valid file is loaded first, so the next assertions show that a refused file
                // clears the ready status and disables Update again.
                Assert.Null(form.LoadUpdateFile(UpdateFile(Block(MemBlock.MST, "MST", 3))));

                Assert.Equal(Messages.Invalid, form.LoadUpdateFile(path));
                Assert.Equal(txtStatus.Waiting, form.statusLabel.Text);
                Assert.False(form.btnUpdate.Enabled);
                // A missing path gives ErrOpen rather than Invalid.
                Assert.Equal(Messages.ErrOpen, form.LoadUpdateFile(path + ".missing"));
                File.Delete(path);
            }
        }
    }
}
