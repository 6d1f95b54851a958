using System;
using System.IO;
using Microsoft.VisualStudio.DeviceConnectivity;
using Microsoft.Win32;

namespace EmuAS 
{
	/// <summary>
	/// Wraps one device-connectivity manager and, after Connect, one server link to a single
	/// emulator. Connect must run before CopyToDevice, DeleteDeviceFile or StartProcess, since
	/// those use the server link it stores.
	/// </summary>
	internal class ConnectHelper
	{
		private IConMan m_ConMan  = null;
		private IServer m_iServer = null;
		private bool	m_bDebug = false;
		private string  m_VMID;
		private int		m_emuBootTime;
		private int		m_emuRestoreTime;

		public ConnectHelper()
		{
			int lcid = GetVSLCID();
			m_bDebug = false;

			// The locale is set before Initialize, so the manager starts with the Visual Studio UI
			// language, or 0x409 when that cannot be read.
			m_ConMan = new ConMan();
			m_ConMan.SetLocale(lcid);
			m_ConMan.Initialize();
		}

		/// <summary>
		/// Return a list of emulator's names
		/// </summary>
		/// <returns>logical device names or NULL</returns>
		public string[] GetAllDevices()
		{
			// Lists the names of emulator-transport devices whose OS_Version is 4000 or more.
			// Returns null rather than an empty array when nothing matches or the data store
			// cannot be read.
			string strProc = "GetAllDevice";
			string[] strRet = null;

			System.Collections.ArrayList alListDevice = new System.Collections.ArrayList();
			IConManDataStore iDefaultStore = null;
			IPlatformContainer iPlatformsObject = null;

			System.Collections.IEnumerable enumPlatforms = null;
			System.Collections.IEnumerable enumDevices = null;

			// get IConManDataStore inferface
			iDefaultStore = m_ConMan.DataStore;
			if (null == iDefaultStore)
			{
				LogError(strProc, "Cannot load default store.");
			} 
			else 
			{
				// get IPlatformContainer inferface
				iPlatformsObject = iDefaultStore.Platforms;
				if (null == iPlatformsObject) 
				{
					LogError(strProc, "iConManDataStore.Platforms is null");
				} 
				else 
				{
					// get the enumeration of IPlatform interface
					enumPlatforms = iPlatformsObject.EnumeratePlatforms();
					foreach(IPlatform iPlatform in enumPlatforms) 
					{
						// get the enumeration of IDevice interface
						enumDevices = iPlatform.EnumerateDevices();

						foreach (IDevice iDevice in enumDevices) 
						{
							// we only handle transport "Emulator" here		
							if (((INode)iDevice).FindProperty("CurrentTransport").ToLower() == "emulator") 
							{
								// ignore all the winCe devices
								if (IsWindowsCE(iDevice))
								{
									// This break leaves the whole device loop for the current
									// platform, not just this device, so later devices on a
									// Windows CE platform are never looked at.
									break;
								}
								string strDeviceName = ((INode)iDevice).Name;
								string strVersion = ((INode)iDevice).FindProperty("OS_Version");
								// Int32.Parse throws if OS_Version is missing or not numeric, and
								// nothing here catches it.
								int iVersion = Int32.Parse(strVersion);
								// add only the emulator devices with OS version 4000 or later.
								if ( iVersion >= 4000)
									alListDevice.Add(strDeviceName);
							}
						}
					}
					if (alListDevice.Count > 0)
					{
						strRet = new string[alListDevice.Count];
						for (int i=0;i<alListDevice.Count;i++)
							strRet[i] = alListDevice[i].ToString();
					}
				}
			}
			return strRet;
		}

		/// <summary>
		/// Returns the first emulator device whose name matches exactly, or null. The transport
		/// is lower-cased before the test, as in GetAllDevices.
		/// </summary>
		public IDevice GetDeviceByName(string DeviceName)
		{
			string strProc = "GetDeviceByName";
			IDevice iRetCEDevice = null;
			IConManDataStore iDefaultStore = null;
			IPlatformContainer iPlatformsObject = null;

			System.Collections.IEnumerable enumPlatforms = null;
			System.Collections.IEnumerable enumDevices = null;

			bool bFound = false;

			// get IConManDataStore inferface
			iDefaultStore = m_ConMan.DataStore;
			if (null == iDefaultStore)
			{
				LogError(strProc, "Cannot load default store.");
			} 
			else 
			{
				// get IPlatformContainer inferface
				iPlatformsObject = iDefaultStore.Platforms;
				if (null == iPlatformsObject) 
				{
					LogError(strProc, "iConManDataStore.Platforms is null");
				} 
				else 
				{
					// get the enumeration of IPlatform interface
					enumPlatforms = iPlatformsObject.EnumeratePlatforms();
					foreach(IPlatform iPlatform in enumPlatforms) 
					{
						// get the enumeration of IDevice interface
						enumDevices = iPlatform.EnumerateDevices();
						foreach (IDevice iDevice in enumDevices) 
						{

							// we only handle transport "Emulator" here		
							if (((INode)iDevice).FindProperty("CurrentTransport").ToLower() == "emulator") 
							{
								string strDeviceName = ((INode)iDevice).Name;
								if (strDeviceName == DeviceName)
								{
									iRetCEDevice = iDevice;
									bFound = true;
									break;
								}
							}
						}
						// Stops the platform loop too, so the first match across all platforms
						// wins.
						if (bFound)
							break;
					}
				}
			}
			return iRetCEDevice;
		}

		/// <summary>
		/// Builds the emulator command line from the device's first startup setting. As a side
		/// effect it sets the VMID, boot time and restore time that LaunchEmulator reads next.
		/// </summary>
		public string GetEmuCmdLine(IDevice dvcEmu)
		{
			string cmdEmuLine = "";
			string strEmulatorName = ((INode)dvcEmu).Name;
			string strOSBinFile, strvmid, strMemSize, strHostkey;
			string strSkin = null;
			string strSkinEngineDll = null;

			string strEthernet = "virtualswitch";

			IStartup iStartup = null;

			System.Collections.IEnumerator enumStartups = dvcEmu.StartupSettings.EnumerateStartups().GetEnumerator();
			// To get the first element, You should call Reset() and then MoveNext().
			enumStartups.Reset();
			enumStartups.MoveNext();

			iStartup = (IStartup)enumStartups.Current;

			// get the emulator's configuration properties.
			strOSBinFile	= ((INode)iStartup).FindProperty("OSBinImage");
			strvmid			= ((INode)iStartup).FindProperty("VMID");
			m_VMID = strvmid;
			strMemSize		= ((INode)iStartup).FindProperty("MemSize");
			strHostkey		= ((INode)iStartup).FindProperty("HostKey");
					
			// For example, an image "a.bin", VMID "{...}" and MemSize "64" give "
			// /ShutdownDefaultSave /Fastbackground /CEImage "a.bin" /VMName "<name>" /VMID {...}
			// /Ethernet virtualswitch /MemorySize 64 /Hostkey <key>".
			cmdEmuLine = " /ShutdownDefaultSave /Fastbackground /CEImage \"" + strOSBinFile 
				+ "\" /VMName \""  + strEmulatorName 
				+ "\" /VMID " + strvmid
				+ " /Ethernet " + strEthernet
				+ " /MemorySize " + strMemSize 
				+ " /Hostkey "    + strHostkey;

			strSkin = ((INode)iStartup).FindProperty("Skin");

			if (	((strSkin != null) && (strSkin != System.String.Empty)) )
			{
				strSkinEngineDll = ((INode)iStartup).FindProperty("SkinEngine");
				cmdEmuLine += " /Skin \"" + strSkin 
					+ "\" /SkinEngine \"" + strSkinEngineDll + "\"";
			}
			else
			{
				// With no skin, the screen is given as WxHxDepth, for example 240x320x16.
				string strScreenWidth, strScreenHeight, strColorDepth;
				strScreenWidth	= ((INode)iStartup).FindProperty("ScreenWidth");
				strScreenHeight = ((INode)iStartup).FindProperty("ScreenHeight");
				strColorDepth	= ((INode)iStartup).FindProperty("ColorDepth");
				cmdEmuLine += " /Video " + strScreenWidth + "x" + strScreenHeight + "x" + strColorDepth;
			}

			//
			// Current Emulator boot time 
			//
			m_emuBootTime    = Int32.Parse(((INode)iStartup).FindProperty("OSBootTime"));
			//
			// Current Emulator Restore time 
			//
			m_emuRestoreTime = Int32.Parse(((INode)iStartup).FindProperty("OSRestoreTime"));

			return cmdEmuLine;
		}

		/// <summary>
		/// Returns true when no exception is thrown, which does not mean the emulator has booted.
		/// Readiness is only assumed after the configured sleep.
		/// </summary>
		public bool LaunchEmulator(IDevice dvcEmu)
        {      // turn Emumater ON   
            bool bRet = true;
			int  sleepTime = 0;

			try
			{
				string cmdEmuLine = GetEmuCmdLine(dvcEmu);

				// m_VMID is set by GetEmuCmdLine on the line above, so that call must come first.
				System.Guid emuGuid = new Guid(m_VMID);
				EmuCM.IVirtualMachineManagerVS vmm = new EmuCM.VirtualMachineManagerVSClass();

				// If the emulator is runnng, we assume that the previous install has exited 
				// abnormally
				if (vmm.IsVirtualMachineRunning(ref emuGuid) == 0)
				{
					try 
					{
						vmm.RestoreVirtualMachine(ref emuGuid);
						// May be turn on the emulator, but ActiveSync is still down. Sleep for a while
						System.Threading.Thread.Sleep(1000);
					} 
					catch // Nothing we can do
					{}

					// Checked again because the restore attempt may have failed. If so, the
					// emulator is cold-booted and the longer boot time is waited.
					if (vmm.IsVirtualMachineRunning(ref emuGuid) == 0)
					{
						// C U R R E N T   L A U N C H   P A R A M E T E R
						vmm.CreateVirtualMachine(cmdEmuLine);
						sleepTime = m_emuBootTime;
					} else {
						sleepTime = m_emuRestoreTime;
					}
				}
				//
				// W A I T
				//
				LogError("Trace - LaunchEmulator - ", "before sleep " + sleepTime.ToString());
				// Wait for emulator to finish loading.
				System.Threading.Thread.Sleep(sleepTime);
			}
			catch(Exception ex) 
			{
				bRet = false;
				LogError("Error - LaunchEmulator - ", ex.Message + "\n" + ex.StackTrace);
			}

			return bRet;
		}

		/// <summary>
		/// Makes up to two attempts, 200 ms apart. The server link is kept in m_iServer for the
		/// file and process calls that follow.
		/// </summary>
		public bool Connect(IDevice DeviceTarget)
		{
			bool bRet = false;

			m_iServer = (IServer)m_ConMan.Connect(DeviceTarget);
			for (int i =0; i < 2; i++)
			{
				bRet = m_iServer.EstablishConnection();
				if (bRet) break;
				System.Threading.Thread.Sleep(200);
			}
			if (!bRet)
			{
				LogError("Error - Connect - ", "EstablishConnection failed");
			}
			else
			{
				LogError("Trace - Connect - ", "EstablishConnection succeeded");
			}
			return bRet;
		}

		public bool CopyToDevice(string fileFrom, string fileTo)
		{
			bool bRet = true;
			try
			{
				m_iServer.SendFile(fileFrom, fileTo, QUEUING_ACTION.OVERWRITE, 0, null);
			}
			catch(Exception ex)
			{
				LogError("Error - CopyToDevice " + fileFrom + " - ",
					ex.Message + "\n" + ex.StackTrace);
				bRet = false;
			}
			return bRet;
		}
		public bool DeleteDeviceFile(string fileDelete)
		{
			bool bRet = true;
			try
			{
				m_iServer.DeleteFile(fileDelete);
			}
			catch(Exception ex)
			{
				LogError("Error - DeleteDeviceFile " + fileDelete + " - ",
					ex.Message + "\n" + ex.StackTrace);
				bRet = false;
			}
			return bRet;
		}
		/// <summary>
		/// Polls the exit code five times, 500 ms apart (about 2.5 s). It returns true even if the
		/// process has not finished, and the exit code is not checked; only an exception gives
		/// false.
		/// </summary>
		public bool StartProcess(string cmdName, string cmdArgs)
		{
			bool bRet = true;
			int iProcessId, exitCode = 0;
			
			try
			{
				// Return id for a  starting process.
				iProcessId = m_iServer.StartProcess(cmdName, cmdArgs);
				// Waiting for process to finish
				for (int i=0;i<5;i++)
				{
					if (m_iServer.GetProcessExitCode(iProcessId, ref exitCode))
						break;
					System.Threading.Thread.Sleep(500);
				}
			}
			catch(Exception ex)
			{
				LogError("Error - StartProcess " + cmdName + " - ",
					ex.Message + "\n" + ex.StackTrace);
				bRet = false;
			}
			return bRet;
		}
		
		public bool IsPocketPC(IDevice iDevice)
		{
			bool bRet = false;

			string platform = ((INode)iDevice.ParentPlatform).Name;
			if (platform.ToUpper() == "POCKET PC")
				bRet = true;

			return bRet;
		}
		
        public bool IsSmartPhone(IDevice iDevice)
        {
            bool bRet = false;

            string platform = ((INode)iDevice.ParentPlatform).Name;
            if (platform.ToUpper() == "SMARTPHONE")
                bRet = true;

            return bRet;
        }
		public bool IsWindowsCE(IDevice iDevice)
		{
			bool bRet = false;
			
			string platform = ((INode)iDevice.ParentPlatform).Name;
			if (platform.ToUpper() == "WINDOWS CE")
				bRet = true;

			return bRet;

		}

		/// <summary>
		/// On Smartphone the client is started from the root, "\ConmanClient.exe"; elsewhere from
		/// "\windows\ConmanClient.exe".
		/// </summary>
		public void StopConManClient(IDevice iDevice)
		{
			// stop CM manually
			string command = "\\windows";
			if (IsSmartPhone(iDevice))
				command = "";
            command = command + "\\ConmanClient.exe";
            
			StartProcess(command, "/stop");
		}
		public void Dispose()
		{
			if (null != m_iServer) ((IDisposable)m_iServer).Dispose();
		}

        public void SetDebug(bool bDebug)
		{
			m_bDebug = bDebug;
		}

		#region logging routines
		/// <summary>
		/// Writes only when debug is on. It appends to EmuAs.log in the temp folder, opening and
		/// closing the file on every call.
		/// </summary>
		private void LogError(string header, string msg)
		{
			if (m_bDebug)
			{
				string strLogpath = Path.GetTempPath() + "EmuAs.log";
				StreamWriter sw = new StreamWriter(strLogpath, true);
				sw.WriteLine(DateTime.Now.ToString() + " "  + header + msg + "\n\n");
				sw.Close();
			}
		}
		#endregion

		/// <summary>
		/// Reads the UI language from the Visual Studio 7.1 user settings. A missing key or value
		/// leaves the English default of 0x409.
		/// </summary>
		private int GetVSLCID()
		{
			int lcid = 0x409; // default to English
			try 
			{
				RegistryKey rk;
				string strvsVer = "7.1";
				rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\VisualStudio\"+strvsVer+@"\General");
				lcid = Int32.Parse(rk.GetValue("UILanguage").ToString());
				rk.Close();
			}
			catch
			{}
			return lcid;
		}
	}
}
