using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Runs the built programs with mono, as a user would, each on a fresh registry folder.
	/// </summary>
	public class ProgramTests
	{
		private static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			return dir;
		}

		private static int Run(string exe, string args, string workDir, string registryDir)
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono",
				"\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args);
			psi.UseShellExecute = false;
			psi.RedirectStandardError = true;
			psi.WorkingDirectory = workDir;
			psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryDir;
			using (Process p = Process.Start(psi))
			{
				p.StandardError.ReadToEnd();
				p.WaitForExit();
				return p.ExitCode;
			}
		}

		/// <summary>
		/// Mono keeps a key's values in values.xml, in a folder named by the lower-cased key.
		/// </summary>
		private static string ValuesFile(string registryDir, string key)
		{
			return Path.Combine(registryDir, "LocalMachine", key.ToLower().Replace('\\', '/'), "values.xml");
		}

		[Fact]
		public void RegEmuAsRegistersExternalTool()
		{
			string reg = NewFolder();
			Assert.Equal(1, Run("RegEmuAs.exe", "\"Emu AS\" EmuAS.exe", reg, reg));
			Assert.False(Directory.Exists(Path.Combine(reg, "LocalMachine")));

			Assert.Equal(0, Run("RegEmuAs.exe", "\"Emu AS\" EmuAS.exe 'C:\\Tools\\\"'", reg, reg));
			XElement values = XElement.Load(ValuesFile(reg, @"Software\Microsoft\VisualStudio\7.1\External Tools\Emu AS"));
			Assert.Equal(@"C:\Tools\EmuAS.exe", values.Elements().Single(v => (string)v.Attribute("name") == "ToolCmd").Value);
			Assert.Equal(@"C:\Tools\", values.Elements().Single(v => (string)v.Attribute("name") == "ToolDir").Value);
		}

		[Fact]
		public void DeviceToolsWritesBatchFileThatOpensToolsFolder()
		{
			string reg = NewFolder(), work = NewFolder();
			string values = ValuesFile(reg, @"SOFTWARE\Microsoft\Windows CE Tools\Platform Manager\Setup");
			Directory.CreateDirectory(Path.GetDirectoryName(values));
			File.WriteAllText(values, "<values><value name=\"Platman Install Dir\" type=\"string\">C:\\PM</value></values>");

			// Mono then refuses to start the batch file: that is the host's part.
			Run("DeviceTools.exe", "", work, reg);
			Assert.Equal(new[] {"cd /d \"%1\"", "start ."}, File.ReadAllLines(Path.Combine(work, "DvcToolDir.bat")));
		}
	}
}
