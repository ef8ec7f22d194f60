namespace CppLanguageService.Properties
{
	[System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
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
					resourceMan = new System.Resources.ResourceManager("CppLanguageService.Properties.Resources", typeof(Resources).Assembly);
				return resourceMan;
			}
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static System.Globalization.CultureInfo Culture
		{
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}

		internal static System.Drawing.Bitmap bulb16 { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("bulb16", resourceCulture); } }
		internal static System.Drawing.Bitmap call_in { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("call_in", resourceCulture); } }
		internal static System.Drawing.Bitmap call_out { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("call_out", resourceCulture); } }
		internal static System.Drawing.Bitmap doc_err { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("doc_err", resourceCulture); } }
		internal static System.Drawing.Bitmap doc_info { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("doc_info", resourceCulture); } }
		internal static System.Drawing.Bitmap doc_warn { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("doc_warn", resourceCulture); } }
		internal static System.Drawing.Bitmap down16 { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("down16", resourceCulture); } }
		internal static System.Drawing.Bitmap file16 { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("file16", resourceCulture); } }
		internal static System.Drawing.Bitmap folder16 { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("folder16", resourceCulture); } }
		internal static System.Drawing.Bitmap green_right_long_16 { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("green_right_long_16", resourceCulture); } }
		internal static System.Drawing.Bitmap green6 { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("green6", resourceCulture); } }
		internal static System.Drawing.Bitmap green8 { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("green8", resourceCulture); } }
		internal static System.Drawing.Bitmap led_green { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("led_green", resourceCulture); } }
		internal static System.Drawing.Bitmap led_red { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("led_red", resourceCulture); } }
		internal static System.Drawing.Bitmap package { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("package", resourceCulture); } }
		internal static System.Drawing.Bitmap reference { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("reference", resourceCulture); } }
		internal static System.Drawing.Bitmap search16 { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("search16", resourceCulture); } }
		internal static System.Drawing.Bitmap snippet16 { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("snippet16", resourceCulture); } }
		internal static System.Drawing.Bitmap up16 { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("up16", resourceCulture); } }
		internal static System.Drawing.Bitmap warn16 { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("warn16", resourceCulture); } }
		internal static System.Drawing.Bitmap yellow6 { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("yellow6", resourceCulture); } }
	}
}
