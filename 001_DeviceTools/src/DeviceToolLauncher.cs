/*
 * Reads the Platform Manager install folder from the local-machine registry, then writes a
 * two-line batch file and runs it hidden with that folder's bin\wce420 path as its argument, so
 * the batch opens that folder. If the key or value is missing, it shows a message instead.
 */
using System;

namespace DeviceTools
{
	class DeviceToolLauncher
	{
		[STAThread]
		static void Main(string[] args)
		{
			bool found = true;
			string PMDir = "";
			
			Microsoft.Win32.RegistryKey RegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
				@"SOFTWARE\Microsoft\Windows CE Tools\Platform Manager\Setup");
			if (null == RegKey)
			{
				found = false;
			}
			else
			{
				PMDir = Convert.ToString(RegKey.GetValue("Platman Install Dir"));
				// A missing value becomes an empty string through Convert.ToString, so the length
				// check covers it.
				if (null == PMDir || PMDir.Length == 0)
				{
					found = false;
				}
			}
			
			if (found)
			{
				string BATname = "DvcToolDir.bat";
				System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
				psi.FileName=BATname;
				psi.WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden;
				psi.Arguments="\"" + PMDir + @"\bin\wce420" + "\"";
				// The batch file is created in the working directory and overwritten each run. It
				// must be closed before Process.Start so its lines are on disk.
				System.IO.StreamWriter st = new System.IO.StreamWriter(BATname, false);
				st.WriteLine(@"cd /d ""%1""");
				st.WriteLine(@"start .");
				st.Close();
				System.Diagnostics.Process.Start(psi);
				System.Threading.Thread.Sleep(1000);
			}
			else {
				System.Windows.Forms.MessageBox.Show("External Device Tools are not installed", "External Device Tools");
			}
		}
	}
}
