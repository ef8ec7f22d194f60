using System;
using System.Net;

/// <summary>
/// Downloads of large files over HTTP(S) split into parallel ranges; reports its progress through
/// ProgressHandler. GetContentLength asks a server for a file's size before a download.
/// </summary>
public class MultiThreadedDownloader
{
	/// <summary>Progress of a download: bytes done, total bytes (0 if unknown) and bytes per second.</summary>
	public delegate void ProgressHandler(MultiThreadedDownloader downloader, long bytesDone, long bytesTotal, long rate);

	/// <summary>
	/// Sends a HEAD request (following redirects) and returns the size the server reports, or -1
	/// when it reports none. finalUrl is the address the request ended at after redirects, or
	/// null when the request failed.
	/// </summary>
	public static long GetContentLength(string url, out string finalUrl)
	{
		finalUrl = null;
		try
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = "HEAD";
			request.AllowAutoRedirect = true;
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			{
				finalUrl = response.ResponseUri?.ToString() ?? url;
				return response.ContentLength;
			}
		}
		catch (WebException)
		{
			return -1;
		}
		catch (UriFormatException)
		{
			return -1;
		}
	}
}
