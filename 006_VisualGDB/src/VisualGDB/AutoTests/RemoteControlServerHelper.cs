/*
 * Lets another process reach ActiveServer: as a MarshalByRefObject, GetServer is called through a
 * reference.
 */
using System;

namespace VisualGDB.AutoTests
{
	public class RemoteControlServerHelper : MarshalByRefObject
	{
		public const string ChannelName = "VelmeNexTest_RemoteControlPipe";

		internal static IRemoteControlServer ActiveServer;

		/// <summary>
		/// Returns whatever ActiveServer holds at call time, or null if it is unset.
		/// </summary>
		public IRemoteControlServer GetServer() { return ActiveServer; }
	}
}
