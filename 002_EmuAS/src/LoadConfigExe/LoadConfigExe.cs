namespace LoadConfigExe
{
    /// <summary>
    /// Holds no state or behaviour.
    /// </summary>
    internal class LoadConfigExe
    {
        public LoadConfigExe()
        {
        }
    }
}
