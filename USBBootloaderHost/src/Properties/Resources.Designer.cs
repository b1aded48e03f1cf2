namespace USBBootloaderHost.Properties
{
    using System.Drawing;
    using System.Resources;

    /// <summary>
    /// The images of Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                return resourceMan ?? (resourceMan = new ResourceManager("USBBootloaderHost.Properties.Resources", typeof(Resources).Assembly));
            }
        }

        internal static Bitmap bug
        {
            get { return (Bitmap)ResourceManager.GetObject("bug"); }
        }

        internal static Bitmap garsara_logo2
        {
            get { return (Bitmap)ResourceManager.GetObject("garsara_logo2"); }
        }
    }
}
