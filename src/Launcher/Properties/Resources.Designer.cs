namespace Launcher.Properties
{
    /// <summary>
    /// The launcher's images, read from Resources.resx.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("Launcher.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap back
        {
            get
            {
                return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("back")));
            }
        }

        internal static global::System.Drawing.Bitmap close_button
        {
            get
            {
                return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("close_button")));
            }
        }

        internal static global::System.Drawing.Bitmap minimize_button
        {
            get
            {
                return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("minimize_button")));
            }
        }
    }
}
