/*
 * Defines byte constants for the frame addresses, command codes, subcodes, memory blocks and font
 * attributes used by the messaging code. It also holds the dialog, display and status text, and
 * starts the application by running the main update form on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace OrionUpdate
{
    class SrcDstID
    {
        /// <summary>
        /// The value FTDIDevice writes as the source address of every frame it sends.
        /// </summary>
        public const byte USB = 0x44; // USB Port 
        public const byte TSD = 0x45; // TSD
        public const byte BBM = 0x46; // Base BandMerge
        public const byte KEY = 0x47; // Head Function Key Board
        public const byte MST = 0x48; // Main Station Board
        public const byte HDC = 0x49; // Head Display Controller
        public const byte HFL = 0x4A; // Hi-Frequency Laser Head
        public const byte RAD = 0x4B; // Radiation Head
    }

    class CmdID
    {
        /// <summary>
        /// FTDIDevice treats a STATUS_RSP reply as the answer to any pending STATUS_REQ, whatever
        /// its subcode.
        /// </summary>
        public const byte STATUS_REQ   = 0x00;
        public const byte STATUS_RSP   = 0x01;
        /// <summary>
        /// The same value as STATUS_RSP, so an incoming frame with cmd 0x01 is handled under the
        /// STATUS_RSP rule in the reply matching.
        /// </summary>
        public const byte ID_REQ       = 0x01;
        public const byte ADMIN_REQ    = 0x03;
        public const byte EEPROM_REQ   = 0x20;
        public const byte MASTER_RST   = 0x12;
        public const byte BBM_FLASH_REQ= 0x14;
        public const byte HDC_FLASH_REQ = 0x15;
        public const byte HDC_SET_DISPLAY = 0x1E;
    }

    class SubID
    {
        /// <summary>
        /// Several names share values (NONE and MST_ID are 0x00, HDC_ID and EEPROM_ERASE are 0x02),
        /// so which one applies depends on the command it goes with.
        /// </summary>
        public const byte NONE           = 0x00;
        public const byte MST_ID         = 0x00;
        public const byte BBM_ID         = 0x01;
        public const byte HDC_ID         = 0x02;
        public const byte EEPROM_ERASE   = 0x02;
        public const byte EEPROM_WRITE   = 0x03;
    }

    class MemBlock
    {
        public const byte HFL_KEY = 0x20;
        public const byte RAD     = 0x49;
        public const byte MST     = 0x50;
        public const byte HDC     = 0x54;
        public const byte BBM     = 0x56;
    }

    class FontAttr
    {
        /// <summary>
        /// The values 0 through 7 are consecutive codes.
        /// </summary>
        public const byte cFont1NR   = 0;
        public const byte cFont1NI   = 1; 
        public const byte cFont1WR   = 2;
        public const byte cFont1WI   = 3;
        public const byte cFont2NR   = 4;
        public const byte cFont2NI   = 5;
        public const byte cFont2WR   = 6;
        public const byte cFont2WI   = 7;
        public const byte cFontEOL   = 0x00;
        public const byte cFontRepeat  = 0x7F;  // 1 to 127 translates to 0x80 to 0xFF
        public const byte cFontEsc   = 0x80;
    }

    class Messages
    {
        /// <summary>
        /// Embedded \r\n breaks and leading spaces lay out the multi-line dialog text.
        /// </summary>
        public const string Notice  = "An ORION needs to be attached to the PC with a USB cable\r\n   and must be powered on for the update process to continue.";
        public const string Charge  = "During the entire update process, ORION must be\r\n  powered on, connected to external power and\r\n  the battery must be at least 50% charged.";
        public const string Warning = "Warning: Do not disconnect power or remove the USB cable during the update process.";
        public const string Success = "ORION update successful.\r\nYou can safely disconnect now.";
        public const string ErrRetry= "Update failed!\r\nPlease retry update process.";
        public const string ErrUSB  = "Update failed!\r\nORION needs to be attached to the PC with a USB cable\r\nORION must be turned on for the update process to continue.";
        public const string ErrUpdate= "Update failed!\r\nPlease rescan for ORION and retry update process.";
        public const string ErrFile = "Update failed!\r\nAre you sure you selected the correct update file?";
        public const string aboutREI= "Northwind Instruments, LLC.\r\n\t100 Example Road\r\n\tSpringfield, ST 00000, USA\r\nemail:\tsales@northwind.example\r\nvoice:\t555-0100 (US only) or +1 555-0101\r\nfax:\t+1 555-0102\r\nweb:\twww.northwind.example\r\n";
        /// <summary>
        /// Ends with a space because a device name is appended after it.
        /// </summary>
        public const string getFailed="Failed to get status of ";
        public const string CheckUSB= "Please make sure the USB cable is properly attached and the ORION is turned on.";
        public const string CommErr = "Communication Error";
        public const string Closing = "Closing the program while updating can render your ORION inoperable.\r\nDo you want to close the updater?";
        public const string ErrWait = "Error communicating with device. Please wait for 5 seconds and Rescan.";
        public const string ErrOpen = "Error occurred while opening the update file.";
        public const string Invalid = "Selected file is not a valid update file\r\nContact Northwind to obtain the latest update.";
        public const string Recovery= "Orion Unit is in Recovery Mode\r\nPlease select the correct file to restart the system.";
    }

    class HdcMessages
    {
        /// <summary>
        /// These strings keep their leading two-character @ prefix exactly as written.
        /// </summary>
        public const string Updating = "@4 INSTALLING";
        public const string Connected = "@4 CONNECTED ";
        public const string Uploading = "@4 UPLOADING ";
        public const string Continuing= "@4PLEASE WAIT";
        public const string Success  = "@4   SUCCESS! ";

        public const string Empty    = "";

        /// <summary>
        /// These lines are each padded with spaces to 21 characters.
        /// </summary>
        public const string UpdateTitle = "   SYSTEM UPDATES    ";
        public const string ToPC    =     "    to PC via USB    ";
        public const string NewCode = "   SOFTWARE UPDATE   ";
        public const string Safely1 = "   You can safely    ";
        public const string Safely2 = "   disconnect now    ";
        public const string NoTurnOff = "@1  DO NOT TURN OFF!  ";
        public const string NoUnplug = "@1 DO NOT UNPLUG USB! ";
    }

    class txtStatus
    {
        public const string BadWrite = "Bad write, not all data written. Update aborted";
        public const string NoMatch  = "Checksum doesn't match. Update aborted";
        public const string NoCheck  = "Checksum not received. Update aborted";
        /// <summary>
        /// Used as a pair, with the item name placed between EEErase1 and EEErase2.
        /// </summary>
        public const string EEErase1 = "EEPROM Erase of ";
        public const string EEErase2 = " failed, update aborted";
        /// <summary>
        /// Ends with a space because the item name follows.
        /// </summary>
        public const string Erasing  = "Erasing ";
        public const string MsgError = "Error sending msg. Update aborted";
        public const string HeadID   = "Head ID not valid. Update aborted";
        public const string HeadType = "Head Type not received. Update aborted";
        public const string NoSW     = "No ORION S/W found. Update aborted.";
        public const string BBMFail  = "Push to BBM failed";
        public const string HDCFail  = "Push to HDC failed";
        public const string Complete = "Update complete";
        public const string FileReady= "Update File Ready";
        public const string UpdatingBBM="Updating BBM - Follow progress on Head Display";
        public const string UpdatingHDC="Updating HDC - Follow progress on Head Display";
        public const string Waiting  = "Waiting for Valid Update File";
        public const string Writing  = "Writing ";
    }

    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Must run before any form or control is created, or the visual styles do not apply to
            // those controls.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the main form closes, running the message loop on this STA thread that
            // Windows Forms requires.
            Application.Run(new OrionUpdateForm());
        }

    }
}
