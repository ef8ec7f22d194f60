/*
 * Chooses where headers are scanned: nowhere, the source directories, or the root component
 * directory.
 */
using ZalmeZa;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF
{
	public enum HeaderScanMode
	{
		None,
		SourceDirs,
		RootComponentDir
	}
}
