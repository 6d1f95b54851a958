/*
 * Runs the connect job and the emulator listing in this process, against a throwaway registry
 * folder and the emulator state under EmulatorState.Root. The static constructor points Mono's
 * registry at a new folder before any test touches the registry. xUnit runs the instance
 * constructor before each test: it rewrites ActiveSync's key to version 3.7 and wipes the emulator
 * state, so no emulator is running or saved when a test begins. Connect follows the window's path
 * without the UI, and the assertions then read back the files, registry values and process log
 * that the job left behind.
 */
using System;
using System.IO;
using EmuAS;
using EmuCM;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The emulator jobs in this process, through the stand-ins of the hosts: the registry in a
	/// fresh folder for the run, and ActiveSync's key and the stand-ins' state made anew for each
	/// test.
	/// </summary>
	public class EmuASTests
	{
		private const string ACTIVESYNC_KEY = @"Software\Microsoft\Windows CE Services";
		private const string CONNECTED = "The emulator is connected using ActiveSync.";
		private const string PPC = "Pocket PC 2003 SE Emulator";
		private const string SP = "Smartphone 2003 Emulator";

		static EmuASTests()
		{
			// Mono reads the folder once, at the first use of the registry.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
		}

		public EmuASTests()
		{
			// Version 3.7 passes RequiredActiveSyncInstalled and 3.6 fails it, as
			// RequiresActiveSync37 checks.
			SetActiveSyncVersion(3, 7);
			if (Directory.Exists(EmulatorState.Root))
				Directory.Delete(EmulatorState.Root, true);
		}

		private static void SetActiveSyncVersion(int major, int minor)
		{
			// The false argument makes the delete succeed quietly when the key is absent, as it is
			// on the first test of a run.
			Registry.LocalMachine.DeleteSubKeyTree(ACTIVESYNC_KEY, false);
			RegistryKey rk = Registry.LocalMachine.CreateSubKey(ACTIVESYNC_KEY);
			rk.SetValue("MajorVersion", major);
			rk.SetValue("MinorVersion", minor);
		}

		/// <summary>
		/// What the window does once the user chose the emulator and clicked Connect.
		/// </summary>
		private static string Connect(string deviceName)
		{
			EmuASCfg cfg = new EmuASCfg();
			Assert.True(cfg.Init());
			// The 5000 ms wait keeps a failed ActiveSync wait short compared with the window's
			// 60000 ms.
			return EmuASForm.ConnectEmulator(cfg, deviceName, 5000);
		}

		[Fact]
		public void ConnectsPocketPCEmulatorUsingActiveSync()
		{
			Assert.Equal(CONNECTED, Connect(PPC));

			// The provisioning file as.xml stays in the temp folder and must name this machine in
			// quotes.
			Assert.Contains("\"" + Environment.MachineName + "\"", File.ReadAllText(Path.GetTempPath() + "as.xml"));
			// Connecting leaves TreatRemoteAsLocal at 1, ConnectTypesAllowed at 12 and SerialPort
			// at COM1 under ActiveSync's key.
			RegistryKey rk = Registry.LocalMachine.OpenSubKey(ACTIVESYNC_KEY);
			Assert.Equal(1, rk.GetValue("TreatRemoteAsLocal"));
			Assert.Equal(12, rk.GetValue("ConnectTypesAllowed"));
			Assert.Equal("COM1", rk.GetValue("SerialPort"));

			string dir = EmulatorState.MachineDir("{6b4a1c8e-3f2d-4e5a-9b7c-1d2e3f4a5b6c}");
			// On the Pocket PC, the registry step follows as.xml. Starting repllog.exe marks
			// ActiveSync connected, and ConmanClient.exe is stopped from \windows.
			Assert.Equal(new[] {"loadconfig.exe as.xml", "loadconfig.exe enable_ppc_registry.xml",
				"repllog.exe /remote /all /h /p:all", @"\windows\ConmanClient.exe /stop"},
				File.ReadAllLines(Path.Combine(dir, "process.log")));
			// Cleanup has deleted every file that was sent to the device.
			Assert.Empty(Directory.GetFiles(Path.Combine(dir, "device")));
		}

		[Fact]
		public void ConnectsSmartphoneEmulatorWithoutRegistryStep()
		{
			Assert.Equal(CONNECTED, Connect(SP));

			// The Smartphone skips enable_ppc_registry.xml and stops ConmanClient.exe from the
			// root folder.
			Assert.Equal(new[] {"loadconfig.exe as.xml", "repllog.exe /remote /all /h /p:all", @"\ConmanClient.exe /stop"},
				File.ReadAllLines(Path.Combine(EmulatorState.MachineDir("{2c7d9e0f-5a1b-4c3d-8e6f-7a8b9c0d1e2f}"), "process.log")));
		}

		[Fact]
		public void ConnectToUnknownEmulatorFailsInLaunch()
		{
			// A name that is not in the data store makes Config fail, so the message comes from
			// ErrorMsg and no ActiveSync wait takes place.
			Assert.Equal("Error in launching Emulator", Connect("No Such Emulator"));
		}

		[Fact]
		public void ListsEmulatorsFromVersion4000OutsideWindowsCE()
		{
			ConnectHelper helper = new ConnectHelper();
			Assert.Equal(new[] {PPC, SP}, helper.GetAllDevices());
		}

		[Fact]
		public void EmulatorCommandLineGivesSkinOrVideo()
		{
			ConnectHelper helper = new ConnectHelper();
			Assert.Equal(" /ShutdownDefaultSave /Fastbackground /CEImage \"PPC_2003_SE_WWE_ARMv4.bin\""
				+ " /VMName \"" + PPC + "\" /VMID {6b4a1c8e-3f2d-4e5a-9b7c-1d2e3f4a5b6c} /Ethernet virtualswitch"
				+ " /MemorySize 64 /Hostkey Right-Alt /Skin \"Pocket_PC_2003_Skin.xml\" /SkinEngine \"SkinEngine.dll\"",
				helper.GetEmuCmdLine(helper.GetDeviceByName(PPC)));
			// A device without a skin ends its command line with its /Video size, where the Pocket
			// PC has /Skin and /SkinEngine.
			Assert.EndsWith(" /Hostkey Right-Alt /Video 176x220x16", helper.GetEmuCmdLine(helper.GetDeviceByName(SP)));
		}

		[Fact]
		public void RequiresActiveSync37()
		{
			EmuASCfg cfg = new EmuASCfg();
			Assert.True(cfg.RequiredActiveSyncInstalled());
			SetActiveSyncVersion(3, 6);
			Assert.False(cfg.RequiredActiveSyncInstalled());
			// With the key removed entirely, the check returns false instead of throwing.
			Registry.LocalMachine.DeleteSubKeyTree(ACTIVESYNC_KEY);
			Assert.False(cfg.RequiredActiveSyncInstalled());
		}
	}
}
