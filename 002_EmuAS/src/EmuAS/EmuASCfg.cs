/*
 * Prepares a device emulator so it can be connected through ActiveSync. Init makes sure three
 * values exist under the host's Windows CE Services registry key, then writes loadconfig.exe and
 * two provisioning XML files into the temp folder. Config uses a ConnectHelper to find the named
 * emulator, launch it, connect, copy those three files, run loadconfig on them and start
 * repllog.exe. ConfigCleanup undoes only the steps the flags show were reached. Init must come
 * first because Config copies from m_tempDir, and ConfigCleanup needs the m_conn that Config
 * creates.
 */
using System;
using System.IO;
using System.Windows.Forms;

using Microsoft.VisualStudio.DeviceConnectivity;
using Microsoft.Win32;

using LoadConfigExe;
using EmuCM;

namespace EmuAS
{
	internal class EmuASCfg
	{
		static String CURRENT_DIR = Environment.CurrentDirectory + "\\";

		private const int PLATFORM_PPC = 0;
		private const int PLATFORM_SP = 1;
		private const string PPC_ENABLE_XML_FILE = "enable_ppc_registry.xml";
		private const string AS_PROVISIONING_XML_FILE = "as.xml";
		private const string LOADCONFIG = "loadconfig.exe";
		private const string TARGETDIR = "\\";

		/// <summary>
		/// Config copies these in this order and ConfigCleanup deletes them in the same order; each
		/// name serves both as the file name in the temp folder and as the destination name on the
		/// device.
		/// </summary>
		private static string[] s_files = new string[] {AS_PROVISIONING_XML_FILE, PPC_ENABLE_XML_FILE, LOADCONFIG};
		private ConnectHelper m_conn = null;
		private IDevice		  m_iDevice = null;
		private string		  m_State;
		private string		  m_errMsg;
		private string		  m_tempDir;
		private bool		  m_bDebug;


		/// <summary>
		/// Set after the first file copies, so a failure on a later file still makes ConfigCleanup
		/// try to delete all three names.
		/// </summary>
		private bool		  m_bFileCopied;
        /// <summary>
        /// Set only once Connect succeeds; ConfigCleanup stops the ConMan client only when this is
        /// true.
        /// </summary>
        private bool          m_bConnected;

		public EmuASCfg()
		{
			m_bDebug = false;
			m_errMsg = "";
			m_conn = null;
            m_bFileCopied = false;
            m_bConnected = false;
        }

        /// <summary>
        /// A registry failure only shows a warning and setup carries on, while failing to create
        /// either XML file makes Init return false.
        /// </summary>
        public bool Init()
		{
			if (!AddTreatRemoteAsLocalKey())
			{
				MessageBox.Show("The Registry verification has failed. " + 
					"A possible cause is that the current user is not a member of the Admin group. " +
					"This tool may fail if the setup program for the tool has not run successfully.",
					"Connect Emulator using ActiveSync");
			}

			m_tempDir = Path.GetTempPath();
			// The result of generating the executable is not checked; a missing file shows up
			// later as a copy failure in Config.
			LoadConfigExe.LoadConfigExe.GenerateLoadConfigExe(m_tempDir + LOADCONFIG);

			if (false == CreateASProvisioningXMLFile())
				return false;

			if (false == CreatePPCRegEnableXMLFile())
				return false;

			return true;
		}


		/// <summary>
		/// Each phase sets State, and the first failing step returns false with m_errMsg filled in.
		/// If no emulator matches DeviceName, GetDeviceByName returns null, GetEmuCmdLine then
		/// throws inside LaunchEmulator's try block, and this step reports "Error in launching
		/// Emulator".
		/// </summary>
		public bool Config(string DeviceName)
		{
			// create the helper
			ConnectHelper helper = new ConnectHelper();
			// The helper takes the current debug flag here, and later SetDebug calls are forwarded
			// to it through m_conn.
			helper.SetDebug(m_bDebug);
			m_conn = helper;
			m_errMsg = "";

			// test lauching of an emulator.
			IDevice iDevice = helper.GetDeviceByName(DeviceName);
			m_iDevice = iDevice;

			// test launching of the emulator
			State = "Launching Emulator ...";
			if (!helper.LaunchEmulator(iDevice))
			{
				m_errMsg = "Error in launching Emulator";
				return false;
			}

			// test connecting to the emulator
			State = "Connecting to Emulator ...";
			if (!helper.Connect(iDevice))
			{
				m_errMsg = "Error in connecting to Emulator";
				return false;
			}
			m_bConnected = true;
			State = "Configuring Emulator ...";
			// test copying the xml files
			foreach (string s in s_files)
			{
				string source = m_tempDir + s;

				// The source is the full temp path, and the destination is the bare file name;
				// CopyToDevice overwrites an existing file.
				if (!helper.CopyToDevice(source, s))
				{
					m_errMsg = "Error in copying files To device";
					return false;
				}
				m_bFileCopied = true;
			}
			// invoke the loadconfig.exe as.xml
			if (!helper.StartProcess(LOADCONFIG, AS_PROVISIONING_XML_FILE))
			{
				m_errMsg = "Error in starting process for as.xml";
				return false;
			}

			// The platform name is compared in upper case, so only a "Pocket PC" parent platform
			// also gets the registry provisioning file; other platforms run only as.xml.
			if (helper.IsPocketPC(iDevice))
			{
				// Must wait for a while otherwise the second process
				// cannot be started.
				System.Threading.Thread.Sleep(500);
            
                // invoke the loadconfig.exe enable_ppc_registry.xml
                if (!helper.StartProcess(LOADCONFIG, PPC_ENABLE_XML_FILE))
                {
                    m_errMsg = "Error in starting process for enable_ppc_registry.xml";
                    return false;
                }
			}

			State = "Starting ActiveSync ...";
			// test starting the process.
			if (!helper.StartProcess("repllog.exe", "/remote /all /h /p:all"))
			{
				m_errMsg = "Error in starting ActiveSync";
				return false;
			}

			// We have reached here successfully, return success
			m_errMsg = "";
			return true;
		}

		public string ErrorMsg()
		{
			return m_errMsg;
		}

		/// <summary>
		/// Always returns true. Each deletion is tried at most twice with a one-second pause, and
		/// failures are only logged by ConnectHelper.
		/// </summary>
		public bool ConfigCleanup()
		{
			if (m_bFileCopied)
			{
				// delete the xml files on device
				foreach (string s in s_files)
				{
					// Retry deletion.
					for (int i=0;i<2;i++)
					{
						if (m_conn.DeleteDeviceFile(s))
							break;
						System.Threading.Thread.Sleep(1000);
					}
				}
			}

			// StopConManClient runs "\windows\ConmanClient.exe /stop", or "\ConmanClient.exe
			// /stop" on a Smartphone platform.
			if (m_bConnected)
			{
				// stop conmanclient process after connectity
				m_conn.StopConManClient(m_iDevice);
			
				// Give the Virtual Machine Monitor time to dispose itself so that
				// the emulator can delete its temp info.
				System.Threading.Thread.Sleep(1000);
			}
			// dispose the ConMan object.
			m_conn.Dispose();			
			// make sure garbage gets collected.
			GC.Collect();
			return true;
		}

		/// <summary>
		/// File.CreateText replaces any earlier copy, so each Init writes a fresh file with fixed
		/// content.
		/// </summary>
		private bool CreatePPCRegEnableXMLFile()
		{
			// create XML file for registry keys
			StreamWriter sw = null;
			try
			{
				sw = File.CreateText(m_tempDir + PPC_ENABLE_XML_FILE);
			}
			catch (Exception e)
			{
				Err("Unable create file [enable_ppc_registry.xml].\n"+ e.ToString());
				return false;
			}


			sw.WriteLine("<wap-provisioningdoc>");
			sw.WriteLine("   <characteristic type=\"Metabase\">");
			sw.WriteLine("      <characteristic type=\"Registry\\*\">");
			sw.WriteLine("         <parm name=\"access-role\" value=\"255\"/>");
			sw.WriteLine("      </characteristic>");
			sw.WriteLine("   </characteristic>");
			sw.WriteLine("</wap-provisioningdoc>");
			sw.Close();

			return true;
		}

		/// <summary>
		/// Apart from PName, which is set to the host machine name, the content is fixed: it sets
		/// the current partner to 1, creates partner P1, and sets three AirSync values.
		/// </summary>
		private bool CreateASProvisioningXMLFile()
		{
			// create XML file for registry keys
			StreamWriter sw = null;
			try
			{
				sw = File.CreateText(m_tempDir + AS_PROVISIONING_XML_FILE);
			}
			catch (Exception e)
			{
				Err("Unable create file [as.xml].\n"+ e.ToString());
				return false;
			}

			sw.WriteLine("<wap-provisioningdoc>");

			sw.WriteLine("   <characteristic type=\"Registry\">");
			sw.WriteLine("      <characteristic type=\"HKLM\\Software\\Microsoft\\Windows CE Services\\Partners\">");
			sw.WriteLine("         <parm name=\"PCur\" value=\"1\" datatype=\"integer\" />");
			sw.WriteLine("      </characteristic>");

			sw.WriteLine("      <characteristic type=\"HKLM\\Software\\Microsoft\\Windows CE Services\\Partners\\P1\">");
			sw.WriteLine("         <parm name=\"PId\" value=\"1\" datatype=\"integer\" />");
			sw.WriteLine("         <parm name=\"PName\" value=\"" + GetHostname() + "\" datatype=\"string\" />");
			sw.WriteLine("      </characteristic>");
			sw.WriteLine("      <characteristic type=\"HKCU\\Software\\Microsoft\\AirSync\\Settings\">");
			sw.WriteLine("         <parm name=\"IncludeRemoteManualSync\" value=\"1\" datatype=\"integer\" />");
			sw.WriteLine("      </characteristic>");
			sw.WriteLine("      <characteristic type=\"HKCU\\Software\\Microsoft\\AirSync\\Settings\">");
			sw.WriteLine("         <parm name=\"IncludeRemoteSync\" value=\"1\" datatype=\"integer\" />");
			sw.WriteLine("      </characteristic>");
			sw.WriteLine("      <characteristic type=\"HKCU\\Software\\Microsoft\\AirSync\\Settings\">");
			sw.WriteLine("         <parm name=\"DisconnectWhenDone\" value=\"0\" datatype=\"integer\" />");
			sw.WriteLine("      </characteristic>");
			sw.WriteLine("   </characteristic>");
			sw.WriteLine("</wap-provisioningdoc>");
			sw.Close();


			return true;
		}

		private string GetHostname()
		{
			return Environment.MachineName;
		}

		/// <summary>
		/// Each of the three values is written only when its current value differs. A missing value
		/// makes ToString throw, and that is caught as "needs setting". For example, an existing
		/// TreatRemoteAsLocal of "1" parses to 1 and is left alone. If the key itself is absent,
		/// OpenSubKey returns null, SetValue then throws, and the method returns false.
		/// </summary>
		private bool AddTreatRemoteAsLocalKey()
		{
			RegistryKey rk = null;
			string valueName;
			int int_value;
			string str_value;
			bool bNeedToSetValue;

			try
			{
				rk = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows CE Services", true);
			}
			catch (Exception e)
			{
				Err("Unable to open ActiveSync registry key.\n" + e.ToString());
				return false;
			}


			valueName = "TreatRemoteAsLocal";
			int_value = 1;
			bNeedToSetValue = true;
			try
			{
				if (Int32.Parse(rk.GetValue(valueName).ToString()) == int_value)
					bNeedToSetValue = false;
			} 
			catch
			{
				bNeedToSetValue = true;
			}
			
			if (bNeedToSetValue == true)
			{
				try
				{
					rk.SetValue(valueName, int_value);
				}
				catch (Exception e)
				{
					if (null != rk) rk.Close();
					Err("Unable to set ActiveSync registry " + valueName + ".\n" + e.ToString());
					return false;
				}
			}


			valueName = "ConnectTypesAllowed";
			int_value = 12;
			bNeedToSetValue = true;
			try
			{
				if (Int32.Parse(rk.GetValue(valueName).ToString()) == int_value)
					bNeedToSetValue = false;
			} 
			catch
			{
				bNeedToSetValue = true;
			}
			
			if (bNeedToSetValue == true)
			{
				try
				{
					rk.SetValue(valueName, int_value);
				}
				catch (Exception e)
				{
					if (null != rk) rk.Close();
					Err("Unable to set ActiveSync registry value " + valueName + ".\n" + e.ToString());
					return false;
				}
			}

			valueName = "SerialPort";
			str_value = "COM1";
			bNeedToSetValue = true;
			try
			{
				if (rk.GetValue(valueName).ToString() == str_value)
					bNeedToSetValue = false;
			} 
			catch
			{
				bNeedToSetValue = true;
			}
			
			if (bNeedToSetValue == true)
			{
				try
				{
					rk.SetValue(valueName, str_value);
				}
				catch (Exception e)
				{
					if (null != rk) rk.Close();
					Err("Unable to set ActiveSync registry value " + valueName + ".\n" + e.ToString());
					return false;
				}
			}

			rk.Close();
			return true;
		}

		 /// <summary>
		 /// ActiveSync must be version 3.7 or later. For example, 3.8 and 4.0 pass, while 3.5
		 /// fails. A missing key or value, or a value that is not a number, throws and is treated
		 /// as not installed.
		 /// </summary>
		 public bool RequiredActiveSyncInstalled()
		{
			bool bRet = true;
			
			try 
			{
				RegistryKey rk;
				
				rk = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows CE Services");
	
				int MajorVersion = Int32.Parse(rk.GetValue("MajorVersion").ToString());
				int MinorVersion = Int32.Parse(rk.GetValue("MinorVersion").ToString());
				rk.Close();
				
				if (MajorVersion < 3 || ((MajorVersion == 3) && (MinorVersion < 7)))
				{
					bRet = false;
				}
			}
			catch
			{
				bRet = false;
			}

			return bRet;
		}


		#region Debugging routines
		public void Err(string err)
		{
			WriteLog(err, "ERROR: ");
		}
		public void Dbg(string dbg)
		{
			WriteLog(dbg, "DEBUG: ");
		}
		/// <summary>
		/// Appends to EmuAs.log in the temp folder, the same file ConnectHelper writes to. Before
		/// Init sets m_tempDir, the path is just "EmuAs.log" relative to the current directory.
		/// </summary>
		private void WriteLog(string msg, string header)
		{
			if (m_bDebug)
			{
				string strLogpath = m_tempDir + "EmuAs.log";
				StreamWriter sw = new StreamWriter(strLogpath, true);
				sw.WriteLine(header + msg + "\n\n");
				sw.Close();
			}
		}

		/// <summary>
		/// Config also hands the flag to any helper it creates, so this can be called before or
		/// after Config.
		/// </summary>
		public void SetDebug(bool bDebug)
		{
			m_bDebug = bDebug;
			if (null != m_conn) m_conn.SetDebug(bDebug);
		}

		/// <summary>
		/// A plain stored string with no change notification. Config updates it before each phase,
		/// so callers must read it to follow progress.
		/// </summary>
		public string State
		{
			get { return m_State; }
			set { m_State = value; }
		}
		#endregion
    }
}
