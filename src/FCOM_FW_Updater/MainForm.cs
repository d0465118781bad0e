/*
 * Flashes an embedded encrypted firmware image, followed by voice message and language resources,
 * onto a device reached over the selected serial port. On load the form lists the serial ports,
 * checks the embedded image's exact size and CRC32 against a checksum stored in its header, and
 * caches the image version. The update handler reads the device version, asks for debug access
 * with a PIN, and compares versions with user confirmation. It then calls WriteFirmware and
 * WriteBinaryFile in turn and resets the device. The writing flag is shared with the closing
 * handler so the window cannot close while flash writes are running.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Windows.Forms;

namespace FCOM_FW_Updater
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Chunk size for every serial write. Since 456768 - 64 = 456704 = 892 * 512, the firmware
		/// loop lands exactly on fwBinSize.
		/// </summary>
		private const ushort readwriteLen = 512;
		private const uint fwBinSize = 456768;
		/// <summary>
		/// fwBinSize minus the 4 trailing bytes that are left out of the checksum.
		/// </summary>
		private const uint fwBinarySizeWithoutCksum = 456764;
		/// <summary>
		/// Size of the image header that holds the version and stored CRC. The checksum skips it
		/// and WriteFirmware never sends it.
		/// </summary>
		private const int fwFirstProtectedField = 64;
		/// <summary>
		/// Offset in the header of the four version bytes, shown most significant first.
		/// </summary>
		private const int appVerAddr = 56;
		private const uint INTERNAL_FLASH_ADDR = 0x00000000;
		/// <summary>
		/// Device address that receives image byte 64, the first byte after the header.
		/// </summary>
		private const uint FLASH_FIRMWARE_START_ADDR = 0x80F90000;
		private const uint voiceMsgAddr = 0x80050000;
		private const uint msgMPINAddr = 0x80301000;
		
		/// <summary>
		/// Version bytes reversed so that BitConverter.ToUInt32 on a little-endian host gives a
		/// value whose first version byte is most significant.
		/// </summary>
		public byte[] fwBinaryImageVersion = new byte[4];
		/// <summary>
		/// Set by WriteFirmware and cleared when BtnUpdateClick finishes. MainForm_FormClosing
		/// refuses to close while it is set.
		/// </summary>
		public bool writing;
		
		public MainForm()
		{
			InitializeComponent();
		}
		
		#region Main Form

		// Frm closing
		private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Write loops call Application.DoEvents, so a close request can arrive mid-update and
			// must be cancelled here.
			if (writing)
			{
				MessageBox.Show("Firmware update is still running: please wait.",
					                Assembly.GetExecutingAssembly().GetName().Name,
					                MessageBoxButtons.OK,
					                MessageBoxIcon.Information);
				e.Cancel = true;
			}
			else
				e.Cancel = false;
		}

		// Main Form load
		void MainFormLoad(object sender, EventArgs e)
		{
			// Buffer reused first for the 64-byte header and then for the 512-byte checksum
			// chunks.
			byte[] firstSector = new byte[readwriteLen];
			int readDataLen = readwriteLen;
			
			// Update Serial Port list
			cbxSerialPort.Items.Clear();
			foreach (string item in SerialPort.GetPortNames())
				cbxSerialPort.Items.Add(item);
			if (cbxSerialPort.Items.Count > 0)
				cbxSerialPort.SelectedIndex = 0;

			// Open embedded binary image and check the embedded firmware version
			using (Stream resStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FW_app_crypt.bin"))
			using (StreamReader srFw = new StreamReader(resStream))
			{
				// Update main form tile
				this.Text = this.Text + " v. " + Application.ProductVersion;
				
				// Any length other than the exact image size is rejected without computing a
				// checksum.
				if (srFw.BaseStream.Length == fwBinSize)
				{
					srFw.BaseStream.Seek(0, SeekOrigin.Begin);
					// Reads only the header, which leaves the stream at offset 64, where the
					// checksum loop starts.
					srFw.BaseStream.Read(firstSector, 0, fwFirstProtectedField);
					this.Text = this.Text + " - Firmware v. " + firstSector[appVerAddr] + "." + firstSector[appVerAddr+1] + "." + firstSector[appVerAddr+2] + "." + firstSector[appVerAddr+3];
					Array.Copy(firstSector, appVerAddr, fwBinaryImageVersion, 0, 4);
					Array.Reverse(fwBinaryImageVersion, 0, 4);
					
					uint size = fwFirstProtectedField;
					byte[] crc = new byte[4];
					// The expected CRC is taken from the header at the offset that
					// SerialCommunication defines.
					Array.Copy(firstSector, SerialComm.SerialCommunication.BUILD_INFO_CRC_OFFSET, crc, 0, crc.Length);
					
					// Starts at all ones and is inverted after the loop.
					uint checksum = 0xffffffff;
					while (size < fwBinarySizeWithoutCksum)
					{
						// The last chunk starts at 456768 - 512 = 456256, which is 64 + 891 * 512,
						// so this test is reached exactly. It trims that read to 508 bytes, ending
						// the data at 456764 so the trailing 4 bytes are excluded.
						if (size == fwBinSize - readDataLen) readDataLen -= crc.Length;
						// A short read stops the loop with a partial checksum, which then fails
						// the comparison below.
						if (srFw.BaseStream.Read (firstSector, 0, readDataLen) != readDataLen)
							break;
						checksum = Crc.Crc32EncryptedBlock (checksum, firstSector, (uint)readDataLen, 0);
						size += (uint)readDataLen;
					}
					checksum ^= 0xffffffff;
					
					// The stored CRC is read in host byte order.
					if (checksum != BitConverter.ToUInt32(crc, 0))
					{
						txtStatus.Text = "INVALID firmware binary image!" + Environment.NewLine;
						txtStatus.AppendText(Assembly.GetExecutingAssembly().GetName().Name + " could be corrupted." + Environment.NewLine);
						btnUpdate.Enabled = false;
					}
				}
				else
				{
					txtStatus.Text = "INVALID firmware binary image!" + Environment.NewLine;
					txtStatus.AppendText(Assembly.GetExecutingAssembly().GetName().Name + " could be corrupted." + Environment.NewLine);
					btnUpdate.Enabled = false;
				}
			}
		}

		#endregion

		#region Serial Port
		
		/// <summary>
		/// Refreshes the list each time it opens so newly attached ports show up.
		/// </summary>
		private void CbxSerialPortDropDown(object sender, EventArgs e)
		{
			// Update the serial port list
			cbxSerialPort.Items.Clear();
			foreach (string item in SerialPort.GetPortNames())
				cbxSerialPort.Items.Add(item);
		}
		
		private void CbxSerialPortSelectedIndexChanged(object sender, EventArgs e)
		{
			// SerialPort refuses a new PortName while the port is open, so the name is changed
			// only while it is closed.
			if (!serialPort.IsOpen)
				serialPort.PortName = (sender as ComboBox).SelectedItem.ToString();
		}
		
		#endregion

		#region Firmware
			
		/// <summary>
		/// Runs the whole update on the UI thread. The device name must match one of two values and
		/// debug access must succeed before any write. A user refusal sets ret to false, which also
		/// suppresses the final message box.
		/// </summary>
		private void BtnUpdateClick(object sender, EventArgs e)
		{
			string fwName;
			byte[] fwVersion, bootVersion;
			byte res;
			bool ret = true;
			bool newImageWritten = false;

			// Disabling these controls stops a second click from being handled while DoEvents
			// pumps messages during the writes.
			btnUpdate.Enabled = false;
			cbxSerialPort.Enabled = false;

			writing = false;
				
			// Check If device appliance controller is on
			if (SerialComm.SerialCommunication.GetVersion(ref serialPort, out fwName, out fwVersion, out bootVersion) > 0)
			{
				// Try to engage installer mode
				if (fwName == "F-COM APPL" || fwName == "F-COM BOOT")
				{
					// Engage installer mode: try to get access to debug mode
					res = SerialComm.SerialCommunication.PerformOperation(ref serialPort,
					                                                      (byte)SerialComm.SerialCommunication.OperationCodes.GET_DBG_ACCESS,
					                                                      SerialComm.SerialCommunication.debugInstallerPIN);
					
					// In case of success in engaging installer mode ask authorization for operations
					if (res == (byte)SerialComm.SerialCommunication.OperationResults.SUCCESS ||
					    res == (byte)SerialComm.SerialCommunication.OperationResults.SUCCESS_ALREADY)
					{
						txtStatus.Text = "F-COM device detected on " + serialPort.PortName + "." + Environment.NewLine;
						txtStatus.AppendText("Current firmware version is " + fwVersion[0] + "." + fwVersion[1] + "." + fwVersion[2] + "." + fwVersion[3] + "." + Environment.NewLine);
						txtStatus.AppendText("Bootloader version is " + bootVersion[0] + "." + bootVersion[1] + "." + bootVersion[2] + "." + bootVersion[3] + "." + Environment.NewLine);
						
						// Prepare F/W image and current F/W versions
						Array.Reverse (fwVersion, 0, 4);

						// Check if the release is already installed
						if (BitConverter.ToUInt32(fwBinaryImageVersion, 0) == BitConverter.ToUInt32(fwVersion, 0))
						{
							txtStatus.AppendText("The firmware running on the F-COM device is already updated." + Environment.NewLine);
							
							if (MessageBox.Show("The firmware running on the F-COM device is already updated. Do you want to proceed anyway?",
							                    Assembly.GetExecutingAssembly().GetName().Name,
							                    MessageBoxButtons.YesNo,
							                    MessageBoxIcon.Information) == DialogResult.No)
							{
								txtStatus.AppendText("User aborted the firmware update." + Environment.NewLine);
								ret = false;
							}
							else
								txtStatus.AppendText("User confirmed to proceed with the firmware update." + Environment.NewLine);
						}
						else if (BitConverter.ToUInt32(fwBinaryImageVersion, 0) < BitConverter.ToUInt32(fwVersion, 0))
						{
							txtStatus.AppendText("The firmware running on F-COM device is newer than the one you want to write." + Environment.NewLine);
							
							if (MessageBox.Show("The firmware running on F-COM device is newer than the one you want to write. Do you want to proceed anyway?",
							                    Assembly.GetExecutingAssembly().GetName().Name,
							                    MessageBoxButtons.YesNo,
							                    MessageBoxIcon.Warning) == DialogResult.No)
							{
								txtStatus.AppendText("User aborted the firmware downgrade." + Environment.NewLine);
								ret = false;
							}
							else
								txtStatus.AppendText("User confirmed to proceed with the firmware downgrade." + Environment.NewLine);
						}
					
						if (ret)
						{
						// Update the firmware
						if (WriteFirmware ())
						{
							// Write voice messages
							try
							{
								// Voice messages
								txtStatus.AppendText("Writing the default voice messages..." + Environment.NewLine);
								
								// The voice data goes to a fixed offset of 0x10CC past the header
								// address. A missing resource makes the StreamReader constructor
								// throw, and that exception is logged below.
								if (!WriteBinaryFile ("voice_msg_header.bin", voiceMsgAddr, "default voice messages"))
									throw new Exception ("ERROR writing default voice messages!");
								
								if (!WriteBinaryFile ("voice_msg_data.bin", voiceMsgAddr + 0x000010CC, "default voice messages"))
									throw new Exception ("ERROR writing default voice messages!");

								txtStatus.AppendText("Done." + Environment.NewLine);
							
								// Language package
								txtStatus.AppendText("Writing the language package..." + Environment.NewLine);
								
								if (!WriteBinaryFile ("MPIN4AFCOM_001.bin", msgMPINAddr, "language package"))
									throw new Exception ("ERROR writing the language package!");
								
								txtStatus.AppendText("Done." + Environment.NewLine);
			
								// Notify that a new image was written
								newImageWritten = true;
								
								// Restart device
								txtStatus.AppendText("F-COM device will be restarted to apply the changes." + Environment.NewLine);
								res = SerialComm.SerialCommunication.PerformOperation (ref serialPort,
								                                                      (byte)SerialComm.SerialCommunication.OperationCodes.RESET_DEVICE,
								                                                      SerialComm.SerialCommunication.debugInstallerPIN);
							}
							catch (Exception ex)
							{
								txtStatus.AppendText(ex.Message + Environment.NewLine);
								txtStatus.AppendText(Assembly.GetExecutingAssembly().GetName().Name + " could be corrupted." + Environment.NewLine);
							}
						}
						}
					}
					else
					{
						txtStatus.Text = "F-COM device is not detected on " + serialPort.PortName + "." + Environment.NewLine;
					}
				}
				else
				{
					txtStatus.Text = "F-COM device is not detected on " + serialPort.PortName + "." + Environment.NewLine;
				}
			}
			else
			{
				txtStatus.Text = "F-COM device is not detected on " + serialPort.PortName + "." + Environment.NewLine;
			}
			
			// Restore buttons and progress bar
			writing = false;
			// Shared cleanup that runs whatever the outcome, including device not detected.
			prgBar.Value = 0;
			btnUpdate.Enabled = true;
			cbxSerialPort.Enabled = true;
			
			try
			{
				// Any exception from Close is ignored.
				serialPort.Close();
			}
			catch
			{
			}
			
			// When ret is true but nothing was written, for example because the device was not
			// detected or a write failed, the error box is shown.
			if (ret)
			{
				if (newImageWritten)
					MessageBox.Show("The writing operations are completed. Please wait for the restart of F-COM device and then verify that the changes have been applied.",
						                   Assembly.GetExecutingAssembly().GetName().Name,
						                   MessageBoxButtons.OK,
						                   MessageBoxIcon.Information);
				else
					MessageBox.Show("An error occurred while updating the firmware. Please see the log box for details.",
						                   Assembly.GetExecutingAssembly().GetName().Name,
						                   MessageBoxButtons.OK,
						                   MessageBoxIcon.Stop);
			}
		}
		
		#endregion

		#region Writing
		
		#region Firmware

		/// <summary>
		/// Streams the image from offset 64 in 512-byte chunks and returns true only when nWritten
		/// reaches fwBinSize exactly.
		/// </summary>
		private bool WriteFirmware()
		{
			uint nWritten = 0;
			byte[] inData = new byte[readwriteLen];
			bool result = false;
			
			using (Stream resStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FW_app_crypt.bin"))
			using (StreamReader srFw = new StreamReader(resStream))
			{
				if (srFw.BaseStream.Length != fwBinSize)
				{
					txtStatus.AppendText("INVALID firmware binary image!" + Environment.NewLine);
					txtStatus.AppendText(Assembly.GetExecutingAssembly().GetName().Name + " could be corrupted." + Environment.NewLine);
				}
				else
				{
					txtStatus.AppendText("Writing the firmware binary image..." + Environment.NewLine);

					srFw.BaseStream.Seek(fwFirstProtectedField, SeekOrigin.Begin);
					nWritten = fwFirstProtectedField;
					writing = true;
					while (nWritten < fwBinSize)
					{
						if (srFw.BaseStream.Read (inData, 0, readwriteLen) != readwriteLen)
						{
							txtStatus.AppendText("ERROR retrieving the firmware binary image!" + Environment.NewLine);
							txtStatus.AppendText(Assembly.GetExecutingAssembly().GetName().Name + " could be corrupted." + Environment.NewLine);
							break;
						}
						
						// The address is start + nWritten - 64. The first chunk, with nWritten 64,
						// goes to 0x80F90000 and the second goes to 0x80F90200.
						if (!SerialComm.SerialCommunication.WriteMemory (ref serialPort, inData, INTERNAL_FLASH_ADDR, FLASH_FIRMWARE_START_ADDR + nWritten - fwFirstProtectedField, readwriteLen))
						{
							txtStatus.AppendText("ERROR writing the firmware binary image!" + Environment.NewLine);
							txtStatus.AppendText("Please try again." + Environment.NewLine);
							break;
						}
						
						nWritten += readwriteLen;
						// int times uint is computed as long, so nothing overflows. With the
						// default Maximum of 100, the first chunk gives 100*576/456768 = 0, and
						// the final chunk gives 100 % 100 = 0.
						prgBar.Value = Convert.ToInt16(((prgBar.Maximum * nWritten) / fwBinSize) % prgBar.Maximum);
						// Lets the progress bar and log repaint during the long blocking loop.
						Application.DoEvents();
					}
					
					// Either break leaves nWritten below fwBinSize, so the result stays false.
					if (nWritten == fwBinSize)
					{
						txtStatus.AppendText("Done." + Environment.NewLine);
						result = true;
					}
				}
			}
			
			return result;
		}
		
		#endregion
		
		#region Voice messages and language packages

		/// <summary>
		/// Writes an entire embedded resource to address, in 512-byte chunks with a shorter final
		/// chunk. It returns true only if every byte was sent.
		/// </summary>
		private bool WriteBinaryFile(string filename, uint address, string message)
		{	
			uint tot = 0;
			ushort realSize = readwriteLen;
			byte[] inData = new byte[realSize];
			bool result = false;
			
			using (Stream resStreamVoiceMessage = Assembly.GetExecutingAssembly().GetManifestResourceStream(filename))
			using (StreamReader sr = new StreamReader(resStreamVoiceMessage))
			{
				tot = 0;
				int binSize = (int) sr.BaseStream.Length;
				sr.BaseStream.Seek(0, SeekOrigin.Begin);
				while (tot < binSize)
				{
					// A 1300-byte resource, for example, is sent as 512, 512 and 276 bytes.
					// realSize stays reduced only on the last pass.
					if (realSize > (binSize - tot)) realSize = (ushort)(binSize - tot);
					if (sr.BaseStream.Read (inData, 0, realSize) != realSize)
					{
						txtStatus.AppendText("ERROR retrieving " + message + "!" + Environment.NewLine);
						txtStatus.AppendText(Assembly.GetExecutingAssembly().GetName().Name + " could be corrupted." + Environment.NewLine);
						break;
					}
					
					if (!SerialComm.SerialCommunication.WriteMemory (ref serialPort, inData,
					                                                 INTERNAL_FLASH_ADDR, address + tot, realSize))
					{
						txtStatus.AppendText("ERROR writing " + message + "!" + Environment.NewLine);
						txtStatus.AppendText("Please try again." + Environment.NewLine);
						break;
					}
					
					tot += realSize;
					// Same scaling as in WriteFirmware, using the resource size.
					prgBar.Value = Convert.ToInt16(((prgBar.Maximum * tot) / binSize) % prgBar.Maximum);
					Application.DoEvents();
				}
				
				// An empty resource skips the loop and succeeds, because tot and binSize are both
				// 0.
				if (tot == binSize)
				{
					result = true;
				}
			}
			
			return result;
		}
		
		#endregion
		
		#endregion
	}
}
