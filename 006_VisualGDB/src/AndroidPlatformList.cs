/*
 * Holds the known Android platforms loaded from the installed platform resource file and maps SDK
 * folders and API levels onto them. The constructor loads the list and shows an error dialog if
 * that fails. ScanPlatforms matches an SDK's platform folders against the list, and GetNdkVersion
 * looks up the NDK level paired with an SDK level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VisualGDB.Android;

public class AndroidPlatformList
{
    private List<AndroidPlatformInfo> platforms = new List<AndroidPlatformInfo>();

    public AndroidPlatformList()
    {
        try
        {
            this.platforms = KnownFiles.AndroidResources.Platforms.TryLoad();
            if (this.platforms == null)
            {
                throw new Exception();
            }
        }
        catch
        {
            MessageDialogs.ShowError("Cannot load " + ((RelativeFile)KnownFiles.AndroidResources.Platforms).FullPath + ". Please check your installation.", new object[0]);
        }
    }

    public List<AndroidPlatformInfo> ScanPlatforms(string sdkDirectory)
    {
        List<AndroidPlatformInfo> list = new List<AndroidPlatformInfo>();
        // Directory.GetDirectories throws when the SDK has no platforms folder, and this method
        // does not catch it.
        List<string> directories = new List<string>(Directory.GetDirectories(Path.Combine(sdkDirectory, "platforms")));

        foreach (string current in directories)
        {
            // Only the folder name is lowercased. Each folder takes the first entry whose
            // old-style name (android-19 for SDKVersion 19) or image-version name matches. A match
            // on the image-version name is flagged on that shared entry, so its
            // MatchedSDKDirectoryName returns that folder name.
            string text = Path.GetFileName(current).ToLower();
            foreach (AndroidPlatformInfo current2 in this.platforms)
            {
                if (text == current2.DirectoryName)
                {
                    list.Add(current2);
                    break;
                }
                if (text == current2.NewStyleDirectoryName)
                {
                    current2.MatchedByNewStyleDirectoryName = true;
                    list.Add(current2);
                    break;
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Returns the NDK level of the first entry with this SDK level. An unknown level gives 0, or
    /// the SDK level itself when returnSdkVersionIfUnknown is set.
    /// </summary>
    public int GetNdkVersion(int sdkVersion, bool returnSdkVersionIfUnknown = false)
    {
        foreach (AndroidPlatformInfo current in this.platforms)
        {
            if (current.SDKVersion == sdkVersion)
            {
                return current.NDKVersion;
            }
        }
        int result;
        if (!returnSdkVersionIfUnknown)
        {
            result = 0;
        }
        else
        {
            result = sdkVersion;
        }
        return result;
    }

    public IEnumerable<AndroidPlatformInfo> Platforms
    {
        get
        {
            return this.platforms;
        }
    }
}
