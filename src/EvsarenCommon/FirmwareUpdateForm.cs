/*
 * Drives a firmware update of a device over a serial packet link from a Windows form. The caller
 * first hands over the device, port, file identifier, display name and key through SetTarget. The
 * user then loads a .clf file, which CodeSpaceBlockCollection decodes into address blocks, and
 * presses Start Update. The start handler opens the port, gets the device into its bootloader at
 * 38400 baud, may first flash a bundled firmware for one specific software version, and then runs
 * FirmwareUpdaterThread on a worker thread. That thread erases sectors, programs 128-byte chunks,
 * resets the device, restores the port and reports to the form through Invoke, with the fields
 * codeSpaceForUpdate, updateQuietly and updateResult carrying its inputs and result.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
namespace BrakeCheckConnected.EvsarenCommon
{
    public class FirmwareUpdateForm : System.Windows.Forms.Form 
    {
        private System.Windows.Forms.TextBox txtFirmware;
        private System.Windows.Forms.Button btnLoadFirmware;
        private System.Windows.Forms.Button btnStartUpdate;
        private System.Windows.Forms.TextBox txtProgress;
        private System.Windows.Forms.ProgressBar progUpdate;
        private System.Windows.Forms.Label lblProgress;
        private System.Windows.Forms.Button btnExit;
		private readonly System.ComponentModel.Container components = null;

        /// <summary>
        /// Device that all bootloader traffic goes through, set by SetTarget; the start handler
        /// uses it without a null check, so SetTarget must run before Start Update is pressed.
        /// </summary>
        private PacketDevice target;
        /// <summary>
        /// Passed unchanged, together with firmwareTeaKey, to LoadMspTxt each time a firmware file
        /// is decoded, both for the user's file and for the bundled fix file.
        /// </summary>
        private string firmwareFileIdentifier;
        /// <summary>
        /// Used only inside progress and error messages.
        /// </summary>
        private string targetName;
        private uint[] firmwareTeaKey;
        private string port;
        /// <summary>
        /// Flash layout built by Msp430F149ModelInit in the constructor: 119 main sectors of 512
        /// bytes counting down from the top of memory, then three smaller segments;
        /// ErasedThisUpdate in each entry records whether the current run has erased it.
        /// </summary>
        private MspFlashSector[] msp430F149Sectors;
        /// <summary>
        /// Decoded user file; null until a load succeeds and set back to null when decoding fails,
        /// which is what the start handler checks before doing anything with the port.
        /// </summary>
        private CodeSpaceBlockCollection codeSpaceFromFile;
        /// <summary>
        /// Baud rate the port had before the switch to 38400, captured in the start handler and
        /// written back on its failure paths and at the end of the worker thread.
        /// </summary>
        private int targetNormalBaudRate;
        /// <summary>
        /// Kept so a second Start press can see whether the worker is still alive, and so the
        /// pre-load fix can Join it.
        /// </summary>
        private Thread updateThread;
        /// <summary>
        /// Worker inputs, set before each thread start because ThreadStart passes no arguments: the
        /// blocks to flash and, in updateQuietly, whether the worker stays silent on the form.
        /// </summary>
        private CodeSpaceBlockCollection codeSpaceForUpdate;
        /// <summary>
        /// Written by the worker and read by FixBadBootloaders after Join; each run starts it at
        /// true and any erase, write or reset failure turns it false.
        /// </summary>
        private bool updateResult;
        private bool updateQuietly;
        /// <summary>
        /// BinaryMode as it was at SetTarget, restored after each run so that opening the form
        /// again starts from the same mode.
        /// </summary>
        private bool targetOriginalBinaryMode;

		/// <summary>
		/// Builds the controls first, then the sector table, so the table exists before any update
		/// can be started.
		/// </summary>
		public FirmwareUpdateForm()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
			
            // msp430 specific
            Msp430F149ModelInit();

            // Other initialisations
            txtFirmware.Text = "None loaded.";
		}

        // Methods called by main form
        public void SetTarget(PacketDevice pTarget, string pPort, string pFirmwareFileIdentifier, string pTargetName , uint[] pFirmwareTeaKey)
        {
            // Only stores the connection and file parameters; the port is opened later, when Start
            // Update is pressed.
            target = pTarget;
            port = pPort;
            firmwareFileIdentifier = pFirmwareFileIdentifier;
            targetName = pTargetName;
            firmwareTeaKey = pFirmwareTeaKey;
            targetOriginalBinaryMode = pTarget.BinaryMode;
        }

        public void SetTarget(TlpDevice pTarget, string pPort, string pFirmwareFileIdentifier, string pTargetName, uint[] pFirmwareTeaKey)
        {
            // Same as the other overload, for a TlpDevice, which ends up in the same target field.
            target = pTarget;
            port = pPort;
            firmwareFileIdentifier = pFirmwareFileIdentifier;
            targetName = pTargetName;
            firmwareTeaKey = pFirmwareTeaKey;
            targetOriginalBinaryMode = pTarget.BinaryMode;
        }

        
        // Form button handlers
        protected void BtnLoadFirmware_Click(Object sender, System.EventArgs e)
        {
            // Starts browsing in a folder under the user's documents; a cancelled dialog leaves
            // any firmware loaded earlier in place.
            OpenFileDialog openFileDlg = new OpenFileDialog();
            openFileDlg.Filter = "Firmware Files (*.clf)|*.clf|All files (*.*)|*.*";
            openFileDlg.InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Telrefen Firmware";
            if (openFileDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Open file
                BinaryReader binReader = new BinaryReader(File.Open(openFileDlg.FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read));

                // Load firmware bytes
                codeSpaceFromFile = new CodeSpaceBlockCollection();
                // On a decode failure the half-built collection is dropped, so a later Start
                // Update reports that nothing is loaded instead of flashing partial data.
                if(!codeSpaceFromFile.LoadMspTxt(binReader, firmwareFileIdentifier , firmwareTeaKey))
                {
                    binReader.Close();
                    codeSpaceFromFile = null;
                    txtFirmware.Text = "None loaded.";
                    return;
                }
                binReader.Close();

                // Display file name in text box
                txtFirmware.Text = openFileDlg.FileName + "\r\n";
                // Shows what the decoded file reports about itself: product name, version as
                // major.minor.build and creation date as day/month/year.
                txtFirmware.Text += String.Format("{0}, software version {1:d}.{2:d}.{3:d}, created {4:d}/{5:d}/{6:d}", codeSpaceFromFile.ProductName, codeSpaceFromFile.SwMajor, codeSpaceFromFile.SwMinor, codeSpaceFromFile.SwBuild, codeSpaceFromFile.CreationDay, codeSpaceFromFile.CreationMonth, codeSpaceFromFile.CreationYear);
            }
        }

        private void BtnStartUpdate_Click(Object sender, System.EventArgs e)
        {
            // A press while an update runs is ignored, so the running update keeps the port.
            if(updateThread != null && updateThread.IsAlive)
                return;

            // Exit stays disabled for the whole attempt and is enabled again on each early return
            // and by ControlsReset when the worker ends.
            btnExit.Enabled = false;
            progUpdate.Value = 0;
            txtProgress.Clear();
            // Refresh repaints at once because this handler keeps the UI thread busy through the
            // blocking serial steps that follow.
            Refresh();

            // Check if firmware is loaded
            if(codeSpaceFromFile == null)
            {
                txtProgress.Text += "No firmware has been loaded...\r\n";
                btnExit.Enabled = true;
                return;
            }

            // Open port
            if(target.OpenOnPort(port))
            {
                txtProgress.Text += "Opened port " + port + "...\r\n";
                Refresh();
            }
            else
            {
                txtProgress.Text += "Can't open port " + port + ", it doesn't exist or something else is using it.\r\n";
                btnExit.Enabled = true;
                return;
            }

            // Start bootloader
            targetNormalBaudRate = target.Settings.BaudRate;
            // The baud rate was captured just before this call because BootloaderStartOrRecover
            // may switch the port to 38400, and every exit path puts the old value back.
            if(!BootloaderStartOrRecover())
            {
                // StopPacketBridging runs before Close here, the same order the worker uses when
                // it finishes.
                target.StopPacketBridging();
                target.Close();

                // Restore original parameters in case this form is loaded again
                target.BinaryMode = targetOriginalBinaryMode;
                target.Settings.BaudRate = targetNormalBaudRate;
                btnExit.Enabled = true;
                return;
            }

            // Evsaren is talking in Bootloader mode (38400)
            txtProgress.Text += "Updating firmware...\r\n";
            Refresh();

            // Fix bootloaders if required (stuck at 38400 after firmware application - but contains the latest)
            if(!FixBadBootloaders())
            {
                target.StopPacketBridging();
                target.Close();
                target.BinaryMode = targetOriginalBinaryMode;
                target.Settings.BaudRate = targetNormalBaudRate;
                btnExit.Enabled = true;
                return;
            }

            // Make sure bridging is not happening and port is still open
            // (This allows this form to work for all evsaren versions)
            if(!target.Online)
            {
                // The pre-load fix ends with the worker closing the port, so after a fix the port
                // is reopened here; when no fix was needed the port is still open and this is
                // skipped.
                if(!target.OpenOnPort(port))
                {
                    txtProgress.Text += "Can't open port " + port + ", it doesn't exist or something else is using it.\r\n";
                    btnExit.Enabled = true;
                    return;
                }
            }

            // Do the update
            PerformUpdate(codeSpaceFromFile);

            // UpdateFinish() will happen when FirmwareUpdaterThread() finishes
        }

        /// <summary>
        /// Makes up to three attempts. A device that answers Detect is asked to enter its
        /// bootloader; one that does not answer may already sit in a bootloader that ignores
        /// detection, so BootloaderRecover is tried instead. Returns true on the first attempt that
        /// reaches an identified bootloader.
        /// </summary>
        private bool BootloaderStartOrRecover()
        {
            for(int retryCount = 0; retryCount < 3; retryCount++)
            {
                txtProgress.Text += String.Format("Trying to enter update mode (attempt {0:d}/3)\r\n", retryCount + 1);
                Refresh();

                // Check if target is online in detection mode (not packetized)
                if(target.Detect())
                {
                    txtProgress.Text += "  Detected target...\r\n";
                    Refresh();

                    // Ensure other devices are quiet
                    if(target.BinaryMode)
                        target.QuietOtherDevices();

                    // Check if program is running or if bootloader is running
                    if(BootloaderEnter())
                    {
                        return true;
                    }
                    else
                    {
                        // On the third attempt a failure returns at once; on the first two the
                        // loop simply tries again.
                        if(retryCount == 2)
                            return false;
                    } 
                }
                else
                {
                    // Check for bootloaders that are not responding to detect commands (old bootloaders)
                    if(BootloaderRecover())
                    {
                        txtProgress.Text += "  Target is already in bootloader mode...\r\n";
                        // Format index 5 is the target name, shown first in the text though passed
                        // last.
                        txtProgress.Text += String.Format("  Found {5}, Finished Part Number {0:d}, current sw v{1:d}.{2:d}.{3:d}, bootloader version {4:d}.\r\n", target.FinishedPartNumber, target.SwMajor, target.SwMinor, target.SwBuild, target.BootLoaderVersion, targetName);
                        Refresh();
                        return true;
                    }
                    else
                    {
                        txtProgress.Text += "  Couldn't detect target.\r\n";
                        Refresh();
                        if(retryCount == 2)
                            return false;
                    }
                }
            } // end for 3 start screen attempts

            return false;
        }

        /// <summary>
        /// Asks the running program to switch to its bootloader, moves the port to 38400 if it is
        /// not there already, drops stale packets, then asks the bootloader to identify the
        /// hardware. The part number and versions printed below are read from the target only after
        /// that identification succeeds.
        /// </summary>
        private bool BootloaderEnter()
        {
            // This call should have been the first thing sent
            if(target.StartFirmwareUpdate())
            {
                txtProgress.Text += "  Target entered bootloader mode...\r\n";
                Refresh();

                // Check and if required, set bootloader speed to 38400
                if(target.Settings.BaudRate != 38400)
                {
                    // The baud rate is changed only while the port is closed. The loop spins
                    // until the port reports it closed; a port that won't open again ends the
                    // attempt.
                    target.Close();
                    while(target.Online){};
                    target.Settings.BaudRate = 38400;
                    if(!target.Open())
                    {
                        txtProgress.Text += "  Can't open port " + port + ", it doesn't exist or something else is using it.\r\n";
                        return false;
                    }
        
                    txtProgress.Text += "  Changed to 38400\r\n";
                    Refresh();
                }

                // Empty any outstanding packets
                target.ClearPackets();
                // Confirm we have found the right processor
                if(target.BootloaderIdentifyHardware())
                {
                    txtProgress.Text += String.Format("  Found {5}, Finished Part Number {0:d}, current sw v{1:d}.{2:d}.{3:d}, bootloader version {4:d}.\r\n", target.FinishedPartNumber, target.SwMajor, target.SwMinor, target.SwBuild, target.BootLoaderVersion, targetName);
                    Refresh();
                    return true;
                }
                else
                {
                    txtProgress.Text += "  Couldn't identify target, current software or bootloader version.\r\n";
                    return false;
                }
            }
            else
            {
                txtProgress.Text += "  Target did not enter bootloader mode...\r\n";
                return false;
            }
        }

        /// <summary>
        /// Forces binary mode and 38400, sends a 200-byte packet whose first byte is set and whose
        /// other bytes are zero, then checks whether a bootloader answers the identify request. On
        /// success binary mode and 38400 stay in effect for the update; on failure only the mode is
        /// put back here, and the baud rate is restored by the caller's failure path.
        /// </summary>
        private bool BootloaderRecover()
        {
            // Always try binary mode for this
            bool originalMode = target.BinaryMode;
            target.BinaryMode = true;

            // Switch to 38400
            if(target.Settings.BaudRate != 38400)
            {
                target.Close();
                while(target.Online){};
                target.Settings.BaudRate = 38400;
                if(!target.Open())
                {
                    txtProgress.Text += "  Can't open port " + port + ", it doesn't exist or something else is using it.\r\n";
                    target.BinaryMode = originalMode;
                    return false;
                }
        
                txtProgress.Text += "  Changed to 38400\r\n";
                Refresh();
            }

            // Send bootloader program command
            byte[] bootloaderRecoveryCommand = new byte[200];
            bootloaderRecoveryCommand[0] = 199;
            target.SendPacket(bootloaderRecoveryCommand);

            // Check if the bootloader answers
            if(target.BootloaderIdentifyHardware())
            {
                return true;
            }
            else
            {
                target.BinaryMode = originalMode;
                return false;
            }
        }

        /// <summary>
        /// Only a TLL1 target reporting software 1.0.23 is treated as stuck at 38400. For that
        /// target the bundled file TLL1F0F23.CLF in the program folder is decoded with the same
        /// identifier and key and flashed in a quiet run before the user's firmware. Any other
        /// target returns true straight away.
        /// </summary>
        private bool FixBadBootloaders()
        {
            bool stuckAt38400 = false;
            string correctFirmware = null;
            
            // Look for bootloaders stuck at 38400
            if( target.PacketTarget == PacketTarget.PacketTargetTll1 && 
                target.SwMajor == 1 &&
                target.SwMinor == 0 &&
                target.SwBuild == 23)
            {
                stuckAt38400 = true;
                correctFirmware = Application.StartupPath + "\\TLL1F0F23.CLF";
            }

            // Not stuck at 38400 (no need to try to fix)
            if(!stuckAt38400)
                return true;

            // Open file
            FileStream firmwareStream;
            // Only a missing file and refused access are caught; both messages show the full path
            // that was tried.
            try
            {
                firmwareStream = File.Open(correctFirmware, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            }
            catch(FileNotFoundException)
            {
                MessageBox.Show("A file is missing (" + correctFirmware + ").  Email this problem to support@vendor.example for a new version of this program.", "Error");
                btnExit.Enabled = true;
                return false;
            }
            catch(UnauthorizedAccessException)
            {
                MessageBox.Show("Unauthorized access to " + correctFirmware + ".  Please email this error to support@vendor.example.");
                btnExit.Enabled = true;
                return false; 
            }
            BinaryReader binReader = new BinaryReader(firmwareStream);

            // Load firmware bytes
            CodeSpaceBlockCollection codeSpaceAlternativeFirmware = new CodeSpaceBlockCollection();
            // A file that fails to decode ends the start attempt, and this method shows no message
            // of its own.
            if(!codeSpaceAlternativeFirmware.LoadMspTxt(binReader, firmwareFileIdentifier, firmwareTeaKey))
            {
                binReader.Close();
                return false;
            }
            binReader.Close();

            // Perform 38400 fix
            codeSpaceForUpdate = codeSpaceAlternativeFirmware;
            // Quiet mode keeps the worker from calling Invoke, which would wait on the UI thread
            // while that thread is blocked in Join below.
            updateQuietly = true;
            updateThread = new Thread(new ThreadStart(FirmwareUpdaterThread));
            updateThread.Start();

            // Wait for it to finish (confirmed updates)
            updateThread.Join();
            // The result is read only after Join has returned, so it holds the worker's final
            // value.
            if(!updateResult)
            {
                // Bootloader refused to record settings, user must send firmware again)
                MessageBox.Show("A pre-load step failed, please try to update again", "Error");
                return false;
            }

            // an extra second wait after fix
            Thread.Sleep(1000);
            return true;
        }

        // Wrapper for FirmwareUpdaterThread() that allows parameters
        private void PerformUpdate(CodeSpaceBlockCollection pCodeSpace)
        {
            // Unlike the fix run, this returns right away; the worker reports progress to the form
            // and enables Close when it is done.
            codeSpaceForUpdate = pCodeSpace;
            updateQuietly = false;
            updateThread = new Thread(new ThreadStart(FirmwareUpdaterThread));
            updateThread.Start();
        }

        /// <summary>
        /// Worker body for both the fix run and the main run. It walks every block in order, splits
        /// each into chunks of up to 128 bytes, erases any sector a chunk touches that this run has
        /// not erased yet, writes the chunk with retries, and stops at the first failure. A pass
        /// with no failure ends with a device reset; every run then restores the port settings and
        /// closes the port.
        /// </summary>
        private void FirmwareUpdaterThread()
        {
            updateResult = true;       // assume ok until error

            // Clear all sector erased tags
            for(int i=0; i < msp430F149Sectors.Length; i++)
            {
                // Marks are cleared on each run because the fix run and the main run share one
                // table; a sector the fix run erased is erased again before the user's firmware is
                // written.
                msp430F149Sectors[i].ErasedThisUpdate = false;
            }

            // Only set when we are performing an update (not the 38400 update)
            if(!updateQuietly)
            {
                // Reset progress bar
                int codeSpaceSize = 0;
                // The bar maximum is the total byte count of all blocks, so each increment later
                // adds exactly the bytes just written.
                foreach(CodeSpaceBlock codeSpaceBlock in codeSpaceForUpdate)
                    codeSpaceSize += codeSpaceBlock.Code.Length;
                // Invoke as the bar is controlled from the main thread, not the update thread
                this.Invoke(new DelegateInt(ProgressReset), new object[] {codeSpaceSize});
            }

            // Perform update. Process 1 code space block at a time
            foreach(CodeSpaceBlock codeSpaceBlock in codeSpaceForUpdate)
            {
                // Keep track of current position as we go
                uint codeSpaceIndex = 0;
                // codeSpaceIndex advances only by bytes actually written, so the loop ends exactly
                // at the block length; a zero-length block is skipped.
                while(codeSpaceIndex != codeSpaceBlock.Code.Length)
                {
                    // Build the next block to program (up to 128 bytes)
                    byte[] programBlock;
                    // A 300-byte block, for example, is sent as chunks of 128, 128 and 44 bytes.
                    if((codeSpaceBlock.Code.Length - codeSpaceIndex) >= 128)
                        programBlock = new byte[128];
                    else
                        programBlock = new byte[(codeSpaceBlock.Code.Length - codeSpaceIndex)];
                    Array.Copy(codeSpaceBlock.Code, codeSpaceIndex, programBlock, 0, programBlock.Length);

                    // Erase sector at the start of this 
                    uint sectorStart = FindSectorByAddress(msp430F149Sectors, codeSpaceBlock.Addr + codeSpaceIndex);
                    // Both ends of a chunk are checked because a chunk can cross a sector
                    // boundary. A 128-byte chunk at 0xFDC0 ends at 0xFE3F, so it starts in sector
                    // 1 (0xFC00-0xFDFF) and ends in sector 0 (0xFE00-0xFFFF), and both are erased
                    // before the write.
                    if(!msp430F149Sectors[sectorStart].ErasedThisUpdate)
                    {
                        if(!FirmwareUpdaterEraseSector(sectorStart, 10))
                        {
                            updateResult = false;
                            // break leaves only the inner while loop; the updateResult check after
                            // it then leaves the outer loop too.
                            break;
                        }
                    }

                    // Erase sector at the end of this 
                    uint sectorEnd = FindSectorByAddress(msp430F149Sectors, (uint)(codeSpaceBlock.Addr + codeSpaceIndex + programBlock.Length - 1));
                    if(!msp430F149Sectors[sectorEnd].ErasedThisUpdate)
                    {
                        if(!FirmwareUpdaterEraseSector(sectorEnd, 10))
                        {
                            updateResult = false;
                            break;
                        }
                    }

                    // Program this block
                    if(FirmwareUpdaterWriteBytes(codeSpaceBlock.Addr + codeSpaceIndex, programBlock))
                    {
                        codeSpaceIndex += (uint)programBlock.Length;
                        if(!updateQuietly)
                        {
                            // Move progress bar
                            this.Invoke(new DelegateInt(ProgressIncrement), 
                                new object[] {programBlock.Length});
                        } 
                    }
                    else
                    {
                        // Update failed
                        if(!updateQuietly)
                        {
                            this.Invoke(new DelegateString(ProgressTextAdd), 
                                new object[] {"ERROR - Programming failed.  Try again.  You may restart this software but DO NOT remove power to the " + targetName + " until the update has completed successfully.\r\n"});
                            this.Invoke(new DelegateString(ProgressTextAdd), 
                                new object[] {"If problem persists, take a screen shot by pressing Ctrl-Alt-PrtScreen, paste it (Ctrl-V) into a text file, and email it to support@vendor.example."});
                        }
                        updateResult = false;
                        break;
                    }
                }
                if(!updateResult)
                    break;
            }
            
            // Final reset (skipped when programming failed)
            if(updateResult)
            {
                // The || chain stops at the first BootloaderReset that succeeds, giving at most
                // three tries.
                if(target.BootloaderReset() || target.BootloaderReset() || target.BootloaderReset())    // three tries to reset the target
                {
                    if(!updateQuietly)
                    {
                        this.Invoke(new DelegateString(ProgressTextAdd), 
                            new object[] {"Update finished!  Target was reset.\r\n"});
                    }
                }
                else
                {
                    // Reset failed (without reset, update result is not valid)
                    updateResult = false;
                    if(!updateQuietly)
                    {
                        this.Invoke(new DelegateString(ProgressTextAdd), 
                            new object[] {"ERROR: device stopped talking.  DO NOT power-cycle the target, try to update again.\r\n"});
                    }
                }
            }

            // Update Finish (restore program mode and close port)
            target.BinaryMode = targetOriginalBinaryMode;
            // These restores run whether or not the update succeeded, so every run, quiet ones
            // included, leaves the port closed at its original baud rate and mode.
            target.Settings.BaudRate = targetNormalBaudRate;
            target.StopPacketBridging();
            target.Close();

            // Restore controls (finish update). A quiet run has its caller waiting on the UI
            // thread in Join, so it leaves the controls alone like every other quiet step.
            if(!updateQuietly)
                this.Invoke(new DelegateVoid(ControlsReset));
        }

        /// <summary>
        /// The delegate types let the worker hand calls to the UI thread through Invoke, since
        /// controls may only be changed from the thread that created them.
        /// </summary>
        delegate void DelegateInt(int pInt);  
        /// <summary>
        /// Sets the bar range to the total byte count and blanks the percentage label for the new
        /// run.
        /// </summary>
        private void ProgressReset(int pMaximum)
        {
			progUpdate.Maximum = pMaximum;
			progUpdate.Minimum = 0;
			progUpdate.Value = 0;
            lblProgress.Text = null;
        }

        private void ProgressIncrement(int pValueToAdd)
        {
			progUpdate.Value += pValueToAdd;
            // Computed in decimal and truncated by the int cast: 256 of 300 bytes gives 85.33,
            // shown as 85%.
            lblProgress.Text = String.Format("{0:d}%", (int)(((decimal)progUpdate.Value / progUpdate.Maximum) * 100));
            this.Refresh();
        }

        delegate void DelegateString(string pString);
        private void ProgressTextAdd(string pText)
        {
            // Appends as given; callers supply their own line endings.
            txtProgress.Text += pText;
        }

        delegate void DelegateVoid();
	    private void ControlsReset()
        {
            // Last call the worker makes in a non-quiet run; enabling Close again signals to the
            // user that the update has ended.
            btnExit.Enabled = true;
            this.Refresh();
        }

        // processor specifics
        private uint FindSectorByAddress(MspFlashSector[] pSectorArray, uint pAddr)
        {
            // Linear search for the sector whose inclusive range holds the address; with this
            // table 0xFE10 gives 0 and 0x1090 gives 120. An address outside every range throws on
            // the calling thread.
            for(uint i = 0; i < pSectorArray.Length; i++)
            {
                if((pAddr >= pSectorArray[i].StartAddr) && (pAddr <= pSectorArray[i].EndAddr))
                    return i;   // found it
            }

            // shouldn't ever get here
            throw new System.Exception("FindSectorByAddress(): Could not find sector to match address");
        }

        /// <summary>
        /// Tries the erase up to pRetries times. The sector is marked erased only on success.
        /// </summary>
        private bool FirmwareUpdaterEraseSector(uint pSector, uint pRetries)
        {
            // Each try sends an erase for the sector's start address; after pRetries failed tries
            // it returns false and the sector stays unmarked.
            for(int retries = 0; retries < pRetries; retries++)
            {
                if(target.BootloaderEraseSector(msp430F149Sectors[pSector].StartAddr))
                {
                    msp430F149Sectors[pSector].ErasedThisUpdate = true;
                    return true;
                }
            }
            return false;
        }

        private bool FirmwareUpdaterWriteBytes(uint pAddr, byte[] pBytes)
        {
            // Same retry pattern as erasing, fixed at 10 tries, resending the whole chunk at the
            // same address each time.
            for(int retries = 0; retries < 10; retries++)
            {
                if(target.BootloaderWriteBytes(pAddr, pBytes))
                {
                    return true;
                }
            }
            return false;
        }

        private void Msp430F149ModelInit()
        {
            // Sectors for msp430f149
            msp430F149Sectors = new MspFlashSector[122];
            // Main sectors count down from the top: i=0 covers 0xFE00-0xFFFF and i=118 covers
            // 0x1200-0x13FF, so together they span 0x1200-0xFFFF.
            for(int i = 0; i < (119+3); i++)
            {
                if(i < 119)
                {
                    // Main flash
                    msp430F149Sectors[i].StartAddr = (ushort)(0xffff - (i * 512) - 511);
                    msp430F149Sectors[i].EndAddr   = (ushort)(0xffff - (i * 512));
                    msp430F149Sectors[i].ErasedThisUpdate = false;
                    // Size is inclusive, end minus start plus one, which gives 512 for each main
                    // sector.
                    msp430F149Sectors[i].Size = (ushort)(msp430F149Sectors[i].EndAddr - msp430F149Sectors[i].StartAddr + 1);
                    msp430F149Sectors[i].NameString = String.Format("{0:d}: 0X{1:X4} - 0x{2:X4} ({3:d})", i, msp430F149Sectors[i].StartAddr, msp430F149Sectors[i].EndAddr, msp430F149Sectors[i].Size);
                }
                else if(i == 119)
                {
                    // Entries 119 to 121 are fixed: the 256-byte segment just below main flash,
                    // then two 128-byte segments below it, with hand-written names.
                    msp430F149Sectors[i].StartAddr = 0x1100;
                    msp430F149Sectors[i].EndAddr = 0x11ff;
                    msp430F149Sectors[i].ErasedThisUpdate = false;
                    msp430F149Sectors[i].Size = (ushort)(msp430F149Sectors[i].EndAddr - msp430F149Sectors[i].StartAddr + 1);
                    msp430F149Sectors[i].NameString = "119: 0x1100 - 0x11FF (256)";
                }
                else if(i == 120)
                {
                    msp430F149Sectors[i].StartAddr = 0x1080;
                    msp430F149Sectors[i].EndAddr = 0x10ff;
                    msp430F149Sectors[i].ErasedThisUpdate = false;
                    msp430F149Sectors[i].Size = (ushort)(msp430F149Sectors[i].EndAddr - msp430F149Sectors[i].StartAddr + 1);
                    msp430F149Sectors[i].NameString = "A: 0x1080 - 0x10FF (128)";
                }
                else if(i == 121)
                {
                    msp430F149Sectors[i].StartAddr = 0x1000;
                    msp430F149Sectors[i].EndAddr = 0x107f;
                    msp430F149Sectors[i].ErasedThisUpdate = false;
                    msp430F149Sectors[i].Size = (ushort)(msp430F149Sectors[i].EndAddr - msp430F149Sectors[i].StartAddr + 1);
                    msp430F149Sectors[i].NameString = "B: 0x1000 - 0x107F (128)";
                }
            }
        }

		private void BtnExit_Click(object sender, System.EventArgs e)
		{
			// Only reachable while Exit is enabled, which the update code keeps off while an
			// attempt is running.
			this.Close();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.btnLoadFirmware = new System.Windows.Forms.Button();
            this.btnStartUpdate = new System.Windows.Forms.Button();
            this.txtFirmware = new System.Windows.Forms.TextBox();
            this.txtProgress = new System.Windows.Forms.TextBox();
            this.progUpdate = new System.Windows.Forms.ProgressBar();
            this.lblProgress = new System.Windows.Forms.Label();
            this.btnExit = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnLoadFirmware
            // 
            this.btnLoadFirmware.Location = new System.Drawing.Point(24, 24);
            this.btnLoadFirmware.Name = "btnLoadFirmware";
            this.btnLoadFirmware.Size = new System.Drawing.Size(136, 23);
            this.btnLoadFirmware.TabIndex = 0;
            this.btnLoadFirmware.Text = "Load Firmware File";
            this.btnLoadFirmware.Click += new System.EventHandler(this.BtnLoadFirmware_Click);
            // 
            // btnStartUpdate
            // 
            this.btnStartUpdate.Location = new System.Drawing.Point(24, 80);
            this.btnStartUpdate.Name = "btnStartUpdate";
            this.btnStartUpdate.Size = new System.Drawing.Size(136, 23);
            this.btnStartUpdate.TabIndex = 2;
            this.btnStartUpdate.Text = "Start Update";
            this.btnStartUpdate.Click += new System.EventHandler(this.BtnStartUpdate_Click);
            // 
            // txtFirmware
            // 
            this.txtFirmware.Location = new System.Drawing.Point(184, 24);
            this.txtFirmware.Multiline = true;
            this.txtFirmware.Name = "txtFirmware";
            this.txtFirmware.ReadOnly = true;
            this.txtFirmware.Size = new System.Drawing.Size(328, 32);
            this.txtFirmware.TabIndex = 3;
            this.txtFirmware.Text = "";
            // 
            // txtProgress
            // 
            this.txtProgress.Location = new System.Drawing.Point(24, 120);
            this.txtProgress.Multiline = true;
            this.txtProgress.Name = "txtProgress";            
            this.txtProgress.ReadOnly = true;
            this.txtProgress.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtProgress.Size = new System.Drawing.Size(488, 128);
            this.txtProgress.TabIndex = 4;
            this.txtProgress.Text = "";
            // 
            // progUpdate
            // 
            this.progUpdate.Location = new System.Drawing.Point(184, 80);
            this.progUpdate.Name = "progUpdate";
            this.progUpdate.Size = new System.Drawing.Size(272, 23);
            this.progUpdate.TabIndex = 5;
            // 
            // lblProgress
            // 
            this.lblProgress.Location = new System.Drawing.Point(464, 80);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(48, 23);
            this.lblProgress.TabIndex = 6;
            // 
            // btnExit
            // 
            this.btnExit.Location = new System.Drawing.Point(440, 264);
            this.btnExit.Name = "btnExit";
            this.btnExit.TabIndex = 8;
            this.btnExit.Text = "Close";
            this.btnExit.Click += new System.EventHandler(this.BtnExit_Click);
            // 
            // FirmwareUpdateForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(544, 304);
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.lblProgress);
            this.Controls.Add(this.progUpdate);
            this.Controls.Add(this.txtProgress);
            this.Controls.Add(this.txtFirmware);
            this.Controls.Add(this.btnStartUpdate);
            this.Controls.Add(this.btnLoadFirmware);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "FirmwareUpdateForm";
            this.Text = "Firmware Update";
            this.ResumeLayout(false);

        }
		#endregion
    }
}
