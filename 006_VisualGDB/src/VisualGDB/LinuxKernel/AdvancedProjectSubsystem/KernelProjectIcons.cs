namespace VisualGDB.LinuxKernel.AdvancedProjectSubsystem
{
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    internal class KernelProjectIcons
    {
        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        internal KernelProjectIcons()
        {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("VisualGDB.LinuxKernel.AdvancedProjectSubsystem.KernelProjectIcons", typeof(KernelProjectIcons).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static System.Drawing.Bitmap kernel_err
        {
            get
            {
                object obj = ResourceManager.GetObject("kernel_err", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap package
        {
            get
            {
                object obj = ResourceManager.GetObject("package", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap pkgfolder_closed
        {
            get
            {
                object obj = ResourceManager.GetObject("pkgfolder_closed", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap pkgfolder_open
        {
            get
            {
                object obj = ResourceManager.GetObject("pkgfolder_open", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap vkrnl16
        {
            get
            {
                object obj = ResourceManager.GetObject("vkrnl16", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
