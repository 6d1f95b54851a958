// Stand-in for two hosts this machine lacks: Visual Studio's device connectivity
// (Microsoft.VisualStudio.DeviceConnectivity) and the emulator's virtual machine manager (EmuCM).
// It holds only the members that EmuAS calls. The devices come from DataStore.xml beside the
// program; the emulators and the devices keep their state in EmulatorState.Root.
using System;
using System.Collections;
using System.IO;
using System.Xml.Linq;
using EmuCM;

namespace Microsoft.VisualStudio.DeviceConnectivity
{
	public interface INode
	{
		string Name { get; }
		string FindProperty(string name);
	}
	public interface IConManDataStore { IPlatformContainer Platforms { get; } }
	public interface IPlatformContainer { IEnumerable EnumeratePlatforms(); }
	public interface IPlatform { IEnumerable EnumerateDevices(); }
	public interface IStartupContainer { IEnumerable EnumerateStartups(); }
	public interface IStartup { }
	public interface IDevice
	{
		IStartupContainer StartupSettings { get; }
		IPlatform ParentPlatform { get; }
	}
	public enum QUEUING_ACTION { OVERWRITE }
	public interface IServer
	{
		bool EstablishConnection();
		void SendFile(string fileFrom, string fileTo, QUEUING_ACTION action, int flags, object callback);
		void DeleteFile(string fileName);
		int StartProcess(string cmdName, string cmdArgs);
		bool GetProcessExitCode(int processId, ref int exitCode);
	}
	public interface IConMan
	{
		void SetLocale(int lcid);
		void Initialize();
		IConManDataStore DataStore { get; }
		object Connect(IDevice device);
	}

	/// <summary>
	/// Reads the data store when initialized and connects to the emulator of a device.
	/// </summary>
	public class ConMan : IConMan
	{
		private Node m_store = null;

		public void SetLocale(int lcid)
		{
		}

		public void Initialize()
		{
			m_store = new Node(XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataStore.xml")).Root);
		}

		public IConManDataStore DataStore
		{
			get { return m_store; }
		}

		/// <summary>
		/// The server link reaches the emulator named by the device's first startup setting.
		/// </summary>
		public object Connect(IDevice device)
		{
			IEnumerator startups = device.StartupSettings.EnumerateStartups().GetEnumerator();
			startups.MoveNext();
			return new Server(EmulatorState.MachineDir(((INode)startups.Current).FindProperty("VMID")));
		}
	}

	/// <summary>
	/// One element of the data store: the store, a platform, a device or a startup setting. Its
	/// attributes are its properties and its child elements are the nodes below it.
	/// </summary>
	public class Node : INode, IConManDataStore, IPlatformContainer, IPlatform, IDevice, IStartupContainer, IStartup
	{
		private XElement m_element;

		public Node(XElement element)
		{
			m_element = element;
		}

		public string Name
		{
			get { return FindProperty("Name"); }
		}

		/// <summary>
		/// Returns null where the node has no such property.
		/// </summary>
		public string FindProperty(string name)
		{
			XAttribute attribute = m_element.Attribute(name);
			return null == attribute ? null : attribute.Value;
		}

		/// <summary>
		/// A list, since the callers may Reset its enumerator.
		/// </summary>
		private IEnumerable Children()
		{
			ArrayList children = new ArrayList();
			foreach (XElement child in m_element.Elements())
				children.Add(new Node(child));
			return children;
		}

		public IPlatformContainer Platforms { get { return this; } }
		public IEnumerable EnumeratePlatforms() { return Children(); }
		public IEnumerable EnumerateDevices() { return Children(); }
		public IStartupContainer StartupSettings { get { return this; } }
		public IEnumerable EnumerateStartups() { return Children(); }
		public IPlatform ParentPlatform { get { return new Node(m_element.Parent); } }
	}

	/// <summary>
	/// The link to one emulated device: its files lie in the folder "device" of the emulator's
	/// state folder, and the processes it starts are appended to "process.log" there.
	/// </summary>
	public class Server : IServer, IDisposable
	{
		private string m_dir;
		private int    m_lastProcessId = 0;

		public Server(string dir)
		{
			m_dir = dir;
		}

		/// <summary>
		/// Succeeds only while the device's emulator runs.
		/// </summary>
		public bool EstablishConnection()
		{
			return File.Exists(Path.Combine(m_dir, "running"));
		}

		public void SendFile(string fileFrom, string fileTo, QUEUING_ACTION action, int flags, object callback)
		{
			Directory.CreateDirectory(Path.Combine(m_dir, "device"));
			File.Copy(fileFrom, Path.Combine(m_dir, "device", fileTo), action == QUEUING_ACTION.OVERWRITE);
		}

		public void DeleteFile(string fileName)
		{
			string path = Path.Combine(m_dir, "device", fileName);
			if (!File.Exists(path))
				throw new FileNotFoundException("No such file on the device", fileName);
			File.Delete(path);
		}

		/// <summary>
		/// Starting repllog.exe, ActiveSync's start on the device, connects ActiveSync.
		/// </summary>
		public int StartProcess(string cmdName, string cmdArgs)
		{
			File.AppendAllText(Path.Combine(m_dir, "process.log"), cmdName + " " + cmdArgs + "\n");
			if (cmdName == "repllog.exe")
				File.WriteAllText(Path.Combine(EmulatorState.Root, "activesync"), "");
			return ++m_lastProcessId;
		}

		public bool GetProcessExitCode(int processId, ref int exitCode)
		{
			exitCode = 0;
			return true;
		}

		public void Dispose()
		{
		}
	}
}

namespace EmuCM
{
	public interface IVirtualMachineManagerVS
	{
		int IsVirtualMachineRunning(ref Guid vmid);
		void RestoreVirtualMachine(ref Guid vmid);
		void CreateVirtualMachine(string commandLine);
	}

	/// <summary>
	/// An emulator runs while its state folder holds "running", with its command line; a saved
	/// state is a file "saved" there.
	/// </summary>
	public class VirtualMachineManagerVSClass : IVirtualMachineManagerVS
	{
		/// <summary>
		/// Returns 0 when the emulator does not run.
		/// </summary>
		public int IsVirtualMachineRunning(ref Guid vmid)
		{
			return File.Exists(Path.Combine(EmulatorState.MachineDir(vmid.ToString()), "running")) ? 1 : 0;
		}

		public void RestoreVirtualMachine(ref Guid vmid)
		{
			string dir = EmulatorState.MachineDir(vmid.ToString());
			if (!File.Exists(Path.Combine(dir, "saved")))
				throw new InvalidOperationException("The emulator has no saved state");
			File.Move(Path.Combine(dir, "saved"), Path.Combine(dir, "running"));
		}

		/// <summary>
		/// Starts the emulator that /VMID names in the command line.
		/// </summary>
		public void CreateVirtualMachine(string commandLine)
		{
			string vmid = commandLine.Substring(commandLine.IndexOf("/VMID ") + 6).Split(' ')[0];
			string dir = EmulatorState.MachineDir(vmid);
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "running"), commandLine);
		}
	}

	/// <summary>
	/// Where the stand-ins keep their state: one folder per emulator, named by its VMID, and the
	/// file "activesync" once ActiveSync has connected.
	/// </summary>
	public static class EmulatorState
	{
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "EmuStub");

		public static string MachineDir(string vmid)
		{
			return Path.Combine(Root, new Guid(vmid).ToString("B"));
		}
	}
}
