namespace LoadConfigExe
{
    /// <summary>
    /// Writes the device program loadconfig.exe, which applies a provisioning XML on the device.
    /// </summary>
    internal class LoadConfigExe
    {
        public LoadConfigExe()
        {
        }

        /// <summary>
        /// Writes the program, embedded in this assembly, to path.
        /// </summary>
        public static void GenerateLoadConfigExe(string path)
        {
            using (System.IO.Stream resource = typeof(LoadConfigExe).Assembly.GetManifestResourceStream("loadconfig.exe"))
            using (System.IO.FileStream file = System.IO.File.Create(path))
            {
                resource.CopyTo(file);
            }
        }
    }
}
