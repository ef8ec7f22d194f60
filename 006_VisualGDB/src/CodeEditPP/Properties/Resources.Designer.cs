namespace CodeEditPP.Properties
{
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    internal class Resources
    {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new System.Resources.ResourceManager("CodeEditPP.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static System.Drawing.Bitmap down
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("down", resourceCulture); }
        }

        internal static System.Drawing.Bitmap error
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("error", resourceCulture); }
        }

        internal static System.Drawing.Bitmap fastDown
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("fastDown", resourceCulture); }
        }

        internal static System.Drawing.Bitmap fastUp
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("fastUp", resourceCulture); }
        }

        internal static System.Drawing.Bitmap up
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("up", resourceCulture); }
        }

        internal static System.Drawing.Bitmap warning
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("warning", resourceCulture); }
        }
    }
}
