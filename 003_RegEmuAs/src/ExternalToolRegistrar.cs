/*
 * Writes a Visual Studio 7.1 external tool entry under HKEY_LOCAL_MACHINE from three arguments,
 * returning 1 if arguments are missing or any step throws.
 */
namespace RegEmuAs
{
	internal class ExternalToolRegistrar
	{
		[System.STAThread]
		private static int Main(string[] args) 
		{
			int returnCode = 0;

			if(args.Length<3) 
			{
				return 1;
			}

			try
			{
				string toolName = args[0];
				string toolCmd = args[1];
				string toolDir = args[2];

				// Drops one trailing quote, then ensures a trailing backslash, so C:\Tools" and
				// C:\Tools both become C:\Tools\.
				if(toolDir.EndsWith("\"")) 
				{
					toolDir = toolDir.Substring(0, toolDir.Length-1);
				}
				if(!toolDir.EndsWith("\\"))
				{
					toolDir += "\\";
				}

				Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\VisualStudio\7.1\External Tools\" + toolName);
				// For example, C:\Tools\ and run.exe give C:\Tools\run.exe.
				regKey.SetValue("ToolCmd", toolDir + toolCmd);
				regKey.SetValue("ToolDir", toolDir);
				regKey.Flush();
			}
			catch 
			{
				returnCode = 1;
			}

			return returnCode;
		}
	}
}
