/*
 * Describes one Android platform entry, filled in by XML serialization, and derives the folder
 * names under which it may appear in an SDK.
 */
using System.Xml.Serialization;

namespace VisualGDB.Android
{
	public class AndroidPlatformInfo
	{
		public string ImageVersion;

		public int SDKVersion;

		public int NDKVersion;

		/// <summary>
		/// Not serialized; set at run time by AndroidPlatformList.ScanPlatforms when the SDK folder
		/// matched by image version rather than by SDK level.
		/// </summary>
		[XmlIgnore]
		public bool MatchedByNewStyleDirectoryName;

        public string DirectoryName
        {
            get
            {
                return string.Format("android-{0}", this.SDKVersion);
            }
        }

        public string NDKDirectoryName
        {
            get
            {
                return string.Format("android-{0}", this.NDKVersion);
            }
        }

        public string NewStyleDirectoryName
        {
            get
            {
                return string.Format("android-{0}", this.ImageVersion);
            }
        }

        /// <summary>
        /// Gives the folder name that actually matched: android-19 for SDKVersion 19, unless the
        /// image-version name matched.
        /// </summary>
        public string MatchedSDKDirectoryName
        {
            get
            {
                string result;
                if (this.MatchedByNewStyleDirectoryName)
                {
                    result = this.NewStyleDirectoryName;
                }
                else
                {
                    result = this.DirectoryName;
                }
                return result;
            }
        }

        public override string ToString()
        {
            return string.Format("Android {0}", this.ImageVersion);
        }
	}
}
