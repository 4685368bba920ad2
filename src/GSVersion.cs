namespace EvnoRia
{
    /// <summary>
    /// A Ghostscript installation found in the registry: its version and the folder of its DLL.
    /// </summary>
    public class GSVersion
    {
        public double Version;
        public string Folder;
    }
}
