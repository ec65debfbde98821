/*
 * Finds and drives a USB HID toy: Init parses the caller's hex vendor and product ID pairs, marks
 * the connection open and asks a HidLink to open a device that matches one of them. Commands go
 * through sendToyCommandToDevice. It gates on bCanSendCommand, searches for the device again at
 * most once a second while disconnected, and passes each reply buffer to the overridable
 * ReceivedReadData. A null reply marks the device as removed and closes the link. Windows
 * device-change messages, delivered through MessageProc or OnDeviceChange, clear toyList and
 * search again. Most methods catch exceptions and report them in a message box through
 * HandleException instead of rethrowing.
 */
using Microsoft.Win32.SafeHandles;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Pelrerio.Libs
{
	/// <summary>
	/// One record per detected toy, keyed by nDevicePathMemberIndex; addToyConnected reuses an
	/// existing record with the same index instead of adding a second one.
	/// </summary>
	public class Toy
	{
		public int nDevicePathMemberIndex; // Which VendorID/ProductID match is matched.
		public bool bDetected;
		public string sPathName;
		public int nHIDHandle;
		public int nReadHandle;
		public IntPtr ptrDeviceNotificationHandle;
		public Toy(bool detected, string path, int hidHandle, int readHandle, IntPtr ptrDeviceNotificationHandle, int memberIndex)
		{
			bDetected = detected;
			this.sPathName = path;
			this.nHIDHandle = hidHandle;
			this.nReadHandle = readHandle;
			this.ptrDeviceNotificationHandle = ptrDeviceNotificationHandle;
			this.nDevicePathMemberIndex = memberIndex;
		}
	}

	/// <summary>
	/// One candidate device as the caller describes it; Init parses the hex ID strings into
	/// myVendorID and myProductID, e.g. "1A2B" becomes 6699, while "FFFF" becomes -1 because the
	/// target is a signed 16-bit value.
	/// </summary>
	public class swUSBDevice
	{
		public string sProductName; // Name of device
		public string sVendorID; // In string hex format
		public string sProductID;
		public Int16 myVendorID;
		public Int16 myProductID;
		public swUSBDevice(string name, string vendorID, string productID)
		{
			this.sProductName = name;
			this.sVendorID = vendorID;
			this.sProductID = productID;
			// These stay 0 until Init parses the strings; a parse failure stops that loop, so
			// later entries keep 0.
			myVendorID = 0;
			myProductID = 0;
		}
	}

	public class swUSB
	{
		public enum USBFLAGS0 {
			None = 0,
			AllowMultipleDevices = 1,
			ReadAfterWrite = 2
		};
		public bool legalDirectionPressed;
		public int counter;

		private IntPtr _DeviceNotificationHandle;
		private int _HIDHandle = 0;
		private string _MyDevicePathName;
		private int _ReadHandle = 0;
		private Hid _MyHID = new Hid();
		private HidLink _link = new HidLink();
		private Debugging _MyDebugging = new Debugging();
		private DeviceManagement _MyDeviceManagement = new DeviceManagement();
		private List<swUSBDevice> deviceList; // List of possible usb devices to evaluate
		/// <summary>
		/// Set by FindTheHid from _link.MatchedIndex or by foundMatchingDevice, and passed to
		/// ReceivedReadData with every reply.
		/// </summary>
		public int nDeviceConnectedIndex; // Asssume there is at least one device found.
		private IntPtr mainFormHandle;
		public bool bUsbOpen;
		bool bUsbConnected;
		/// <summary>
		/// Starts false, so sendToyCommandToDevice drops commands until FindTheHid first opens a
		/// device; it also drops a command that arrives while another is still in progress.
		/// </summary>
		public bool bCanSendCommand; // Ie. able to send a command
		public bool bStarted;
		public bool bOperatingSystemXP;
		public USBFLAGS0 flags0;
		public swObjectList<Toy> toyList;
		public int nMakeActiveToyListToy; // -1 == none, but use first one. >= 0 is valid active one.
		private int ReadBufferSize; // If defined, then used, else use driver buffer size.
		/// <summary>
		/// TickCount of the last search started from ReadAndWriteToyCommandToDevice; 0 means no
		/// search has run yet.
		/// </summary>
		private int lastFindTick;


		public swUSB()
		{
			bUsbConnected = false;
			bStarted = false;
			nMakeActiveToyListToy = -1; // Startup, assume none to do yet.
			ReadBufferSize = 0;
		}

		public void SetReadBufferSize(int size)
		{
			ReadBufferSize = size;
		}

		public bool isUSBConnected()
		{
			return bUsbConnected;
		}
		
		private delegate void ReadInputReportDelegate(int readHandle, int hidHandle, ref bool myDeviceDetected, ref byte[] readBuffer, ref bool success);

		/// <summary>
		/// Order matters: toyList must exist before any device-change message arrives, and
		/// deviceList must be assigned before FindTheHid, which reads it.
		/// </summary>
		public void Init(IntPtr formHandle, List<swUSBDevice> devList, USBFLAGS0 f0)
		{
			this.flags0 = f0;
			bOperatingSystemXP = Hid.IsWindowsXpOrLater();
			toyList = new swObjectList<Toy>();
			if (formHandle != IntPtr.Zero)
				SetWindowFormHandle(formHandle);

			// IDs are parsed before the list is stored; a bad hex string is reported in a message
			// box, and Init still goes on to search.
			GetVendorAndProductIDsFromString(devList); // Set devices valid values
			deviceList = devList; // Copy reference to devices...

			Open();
			FindTheHid();
			bStarted = true;
		}

		public void SetWindowFormHandle(IntPtr formHandle)
		{
			mainFormHandle = formHandle;
		}


		private void Open()
		{
			try
			{
				// Routine to open USB connection to devices, but do not connect to any specific ones.
				Startup();
			}
			catch (Exception ex)
			{
				HandleException(MethodInfo.GetCurrentMethod().ToString(), ex);
			}
		}

		/// <summary>
		/// Does nothing unless Startup marked the connection open; bUsbOpen is cleared only if
		/// Shutdown returns without throwing.
		/// </summary>
		public void Close()
		{
			if (!bUsbOpen)
			{
				return;
			}

			try
			{
				Shutdown();
				bUsbOpen = false;

			}
			catch (Exception ex)
			{
				HandleException(MethodInfo.GetCurrentMethod().ToString(), ex);
			}
		}

		private void GetInputReportBufferSize()
		{
			int numberOfInputBuffers = 0;
			try
			{
				bool success = _MyHID.GetNumberOfInputBuffers(_HIDHandle, ref numberOfInputBuffers);
			}
			catch (Exception ex)
			{
				HandleException(MethodInfo.GetCurrentMethod().ToString(), ex);
			}
		}


		private void GetVendorAndProductIDsFromString(List<swUSBDevice> devList)
		{
			try
			{
				// Set up the numbers for easier comparisons
				for (int i = 0; i < devList.Count; i++)
				{
					// Hex parsing into Int16 accepts up to four digits and reads the top bit as
					// the sign; five or more digits throw OverflowException, which ends the loop.
					devList[i].myVendorID = Int16.Parse(devList[i].sVendorID, NumberStyles.HexNumber);
					devList[i].myProductID = Int16.Parse(devList[i].sProductID, NumberStyles.HexNumber);
				}

			}
			catch (Exception ex)
			{
				HandleException(MethodInfo.GetCurrentMethod().ToString(), ex);
			}
		}

		private void Shutdown()
		{ 
			// Cleared first, so callers see the device as gone even if closing a handle fails
			// below.
			bUsbConnected = false;

			// New multi-usb code
			_link.Close();

			try
			{
				// Close all USB connections

				foreach (Toy toy in toyList)
				{
					// Only handles of toys marked detected are closed, and 0 marks a handle that
					// was never opened.
					if (toy.bDetected)
					{
						if (toy.nHIDHandle != 0)
						{
							bool b = FileIOApiDeclarations.CloseHandle(toy.nHIDHandle);
						}

						if (toy.nReadHandle != 0)
						{
							bool b = FileIOApiDeclarations.CloseHandle(toy.nReadHandle);
						}
					}
				}

				// Stop receiving notifications
				_MyDeviceManagement.StopReceivingDeviceNotifications(_DeviceNotificationHandle);
			}
			catch (Exception ex)
			{
				HandleException(MethodInfo.GetCurrentMethod().ToString(), ex);
			}
		}

		/// <summary>
		/// Replaces the Hid instance created by the field initializer.
		/// </summary>
		private void Startup()
		{
			try
			{
				bUsbOpen = true;
				_MyHID = new Hid();
			}
			catch (Exception ex)
			{
				HandleException(MethodInfo.GetCurrentMethod().ToString(), ex);
			}
		}

		public static void HandleException(string moduleName, Exception e)
		{
			try
			{
				string errorMessage = "";
				errorMessage += "Exception: " + e.Message + Environment.NewLine;
				errorMessage += "Module: " + moduleName + Environment.NewLine;
				// If TargetSite is null or the box cannot be shown, the empty catch swallows the
				// error and nothing is displayed.
				errorMessage += "Method: " + e.TargetSite.Name;

				string caption = "Unexpected Error";
				MessageBox.Show(errorMessage, caption, MessageBoxButtons.OK);
			}
			catch (Exception)
			{
			}
		}


		private void ExchangeInputAndOutputReportsToy(byte toyCommand)
		{
			try
			{
				// WriteThenRead sends the single command byte and returns the reply, or null when
				// the exchange fails; null is taken to mean the toy was unplugged.
				byte[] inputBuffer = _link.WriteThenRead(toyCommand);
				if (inputBuffer != null)
				{
					bUsbConnected = true;
					ReceivedReadData(nDeviceConnectedIndex, inputBuffer);
				}
				else
				{
					// Failed to find input or output, so the toy has been removed...
					bUsbConnected = false;
					// After this the next send sees bUsbConnected false and searches again,
					// subject to the one-second limit in ReadAndWriteToyCommandToDevice.
					_link.Close();

				}
			}
			catch (Exception ex)
			{
				HandleException(MethodInfo.GetCurrentMethod().ToString(), ex);
			}
			// Allow answer to come back, since every write has a read right afterwards that doesn't loop back...
			bCanSendCommand = true;
		}

		// Sub classes can override this
		public virtual void ReceivedReadData(int nDeviceListIndex, byte[] data)
		{
			// sendToyCommandToDevice reopens bCanSendCommand in its finally block after this
			// returns anyway.
			bCanSendCommand = true;
		}


		private void ReadAndWriteToyCommandToDevice(byte toyCommand)
		{
			try
			{
				// If device not detected, then look for it!
				if (!bUsbConnected)
				{
					int tick = Environment.TickCount;
					// Searches at most once a second: with lastFindTick 5000 and tick 5600 the gap
					// is 600 and the search is skipped, while at 6000 it runs. Unchecked int
					// subtraction keeps the gap correct when TickCount wraps to a negative value.
					if (lastFindTick == 0 || tick - lastFindTick >= 1000)
					{
						lastFindTick = tick;
						FindTheHid();
					}
				}

				// Checked again after the search, so a device found just now receives this
				// command.
				if (bUsbConnected)
				{
					ExchangeInputAndOutputReportsToy(toyCommand);
				}
			}
			catch (Exception ex)
			{
				HandleException(MethodInfo.GetCurrentMethod().ToString(), ex);
			}
		}

		public void sendToyCommandToDevice(byte toyCommand)
		{
			// The command is dropped silently, not queued.
			if (!bCanSendCommand)
			{
				return;
			}

			try
			{
				bCanSendCommand = false;
				ReadAndWriteToyCommandToDevice(toyCommand);
				return;

			}
			catch (Exception ex)
			{
				HandleException(MethodInfo.GetCurrentMethod().ToString(), ex);
				return;
			}
			finally
			{
				// Reopens the gate in every case, including when the device was lost, so the next
				// call can start a search.
				bCanSendCommand = true;
			}
		}

		// Alternst way of getting messages from windows.
		public void MessageProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
		{
			try
			{
				//this is the WM_DEVICECHANGE message
				if (msg == 0x0219)
				{
					// Any device change, arrival or removal, discards the known toys and searches
					// again; toyList must already exist, so Init has to run first.
					toyList.Clear();
					this.FindTheHid();
				}

			}
			catch (Exception ex)
			{
				HandleException(MethodInfo.GetCurrentMethod().ToString(), ex);
			}

		}

		protected internal void OnDeviceChange(System.Windows.Forms.Message m)
		{
			// Unlike MessageProc, this method has no exception handler, so a call before Init,
			// while toyList is still null, throws to the caller; the message contents are not
			// examined.
			toyList.Clear();
			
			if (FindTheHid())
			{
				return;
			}
		}

		public void debugString(string str)
		{
		}

		public bool foundMatchingDevice(Int16 vendorID, Int16 productID)
		{
			// The first match wins when deviceList holds duplicate pairs; the comparison uses the
			// parsed Int16 values.
			for (int i = 0; i < deviceList.Count; i++)
			{
				if (deviceList[i].myVendorID == vendorID && deviceList[i].myProductID == productID)
				{
					nDeviceConnectedIndex = i;
					Console.WriteLine("Found Device #" + i.ToString() + " " + deviceList[i].sProductName);
					return true;
				}
			}

			return false;
		}


		public bool FindTheHid()
		{
			// Reset first, so a failed search or an exception leaves the class disconnected and
			// the method returns false.
			bUsbConnected = false;

			try
			{
				List<Tuple<int, int, int>> deviceInformation = new List<Tuple<int, int, int>>();
				// With no deviceList, an empty list is passed to _link.Open.
				if (deviceList != null)
				{
					for (int i = 0; i < deviceList.Count; i++)
					{
						// Convert.ToInt32 with base 16 reads "FFFF" as 65535, unlike the Int16
						// fields, so the link receives IDs in the unsigned range, each paired with
						// its position in deviceList.
						int vendorID = System.Convert.ToInt32(deviceList[i].sVendorID, 16);
						int productID = System.Convert.ToInt32(deviceList[i].sProductID, 16);

						// a specific index, may be useful for ordered one-off matchings.

						deviceInformation.Add(Tuple.Create(vendorID, productID, i));
					}
				}


				// New multi-usb code
				if (_link.Open(deviceInformation))
				{
					bUsbConnected = true;
					bUsbOpen = true;
					bCanSendCommand = true;
					// The index comes from the link rather than the local loop, so it is whatever
					// position _link reports for the pair it opened.
					nDeviceConnectedIndex = _link.MatchedIndex;
				}
			}
			catch (Exception ex)
			{
				HandleException(MethodInfo.GetCurrentMethod().ToString(), ex);
			}
			return bUsbConnected;
		}

		/// <summary>
		/// Always returns true; an existing record with the same index is only marked detected
		/// again, and its path and handles are left unchanged.
		/// </summary>
		private bool addToyConnected(string path, int nHIDHandle, int nReadHandle, IntPtr pDeviceNotificationHandle, int index)
		{
			// IF WE GET TO HERE FOR ANY REASON, then the toy was detected.

			foreach (Toy toy in toyList)
			{
				if (toy.nDevicePathMemberIndex == index)
				{
					toy.bDetected = true;
					return true;
				}
			}
			toyList.Add(new Toy(true, path, nHIDHandle, nReadHandle, pDeviceNotificationHandle, index));

			return true; // usb in and toy answered, so it should be the toy.
		}


		// The following calls the routines that use the control transfers instead of HID read/write.
		private void ExchangeFeatureReports()
		{
			try
			{
				byte[] buffer;
				bool success;
				Hid.InFeatureReport myInFeatureReport = new Hid.InFeatureReport();
				Hid.OutFeatureReport myOutFeatureReport = new Hid.OutFeatureReport();

				// The report must be at least three bytes long; with a shorter
				// FeatureReportByteLength the writes below throw, the catch runs, and
				// bCanSendCommand is not set.
				buffer = new byte[(int)_MyHID.Capabilities.FeatureReportByteLength];
				buffer[0] = 0;
				buffer[1] = 0;
				buffer[2] = 128; // 0x80
				success = myOutFeatureReport.Write(buffer, _HIDHandle);
				if (success)
				{
					for (int index = 1; index <= 2; index++)
					{
						if (Convert.ToString(buffer[index], 16).Length < 2)
						{
							Convert.ToString("0" + Convert.ToString(buffer[index], 16));
						}
						else
						{
							Convert.ToString(buffer[index], 16);
						}
					}
				}

				buffer = new byte[(int)_MyHID.Capabilities.FeatureReportByteLength];
				// bUsbConnected is passed by reference, so the read can change the connection
				// state.
				myInFeatureReport.Read(_ReadHandle, _HIDHandle, ref bUsbConnected, ref buffer, ref success);
				if (success)
				{
					for (int index = 0; index < buffer.Length; index++)
					{
						if (Convert.ToString(buffer[index], 16).Length < 2)
						{
							Convert.ToString("0" + Convert.ToString(buffer[index], 16));
						}
						else
						{
							Convert.ToString(buffer[index], 16);
						}
					}
				}
				bCanSendCommand = true;
			}
			catch (Exception ex)
			{
				HandleException(MethodInfo.GetCurrentMethod().ToString(), ex);
			}


		}

		private void ExchangeInputAndOutputReports()
		{
			try
			{
				byte[] inputBuffer;

				// OutputReportByteLength - 1 + 1 is just the report length, e.g. 65 for a 65-byte
				// report.
				byte[] buffer = new byte[_MyHID.Capabilities.OutputReportByteLength - 1 + 1];
				buffer[0] = 0;
				buffer[1] = 0;
				buffer[2] = 128; // 0x80

				Hid.OutputReportViaControlTransfer myOutputReportViaControlTransfer = new Hid.OutputReportViaControlTransfer();
				bool success = myOutputReportViaControlTransfer.Write(buffer, _HIDHandle);

				if (success)
				{
					for (int index = 1; index <= 2; index++)
					{
						if (Convert.ToString(buffer[index], 16).Length < 2)
						{
							Convert.ToString("0" + Convert.ToString(buffer[index], 16));
						}
						else
						{
							Convert.ToString(buffer[index], 16);
						}
					}
				}

				inputBuffer = new byte[_MyHID.Capabilities.InputReportByteLength - 1 + 1];
				Hid.InputReportViaControlTransfer myInputReportViaControlTransfer = new Hid.InputReportViaControlTransfer();
				// success is reused here, so after this call it reflects the read and no longer
				// the earlier write.
				myInputReportViaControlTransfer.Read(_ReadHandle, _HIDHandle, ref bUsbConnected, ref inputBuffer, ref success);

				if (success)
				{
					for (int index = 0; index < inputBuffer.Length; index++)
					{
						if (Convert.ToString(inputBuffer[index], 16).Length < 2)
						{
							Convert.ToString("0" + Convert.ToString(inputBuffer[index], 16));
						}
						else
						{
							Convert.ToString(inputBuffer[index], 16);
						}
					}
				}
				bCanSendCommand = true;
			}
			catch (Exception ex)
			{
				HandleException(MethodInfo.GetCurrentMethod().ToString(), ex);
			}
		}

		public static void testUsbState()
		{

			bool bWasEverUnplugged = true;

			while (!bWasEverUnplugged)
			{
				if (MessageBox.Show("Stiker is unplugged!!\n\nPlease check that the STRIKER usb toy is plugged in.", "Striker is unplugged", MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation)
					== DialogResult.Cancel)
				{
					break;
				}
			}

		}

	}
}
