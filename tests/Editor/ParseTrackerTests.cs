/*
 * Checks that ParseTracker scopes can be disposed out of order. Disposing a middle scope also
 * drops the scope above it, disposing that one afterwards changes nothing, and the bottom scope
 * stays current until it is disposed.
 */
using System;
using Xunit;

namespace Core.Tests.Editor
{
	public class ParseTrackerTests
	{
		[Fact]
		public void DisposingAnInnerScopeAfterItsOuterScopeKeepsTheScopesBelow()
		{
			var tracker = new ParseTracker();
			var group = Guid.NewGuid();
			using (tracker.PushScope(group, 1, 0, IntPtr.Zero, IntPtr.Zero))
			{
				var outer = tracker.PushScope(group, 2, 0, IntPtr.Zero, IntPtr.Zero);
				var inner = tracker.PushScope(group, 3, 0, IntPtr.Zero, IntPtr.Zero);
				outer.Dispose();
				Assert.Equal(1u, tracker.CurrentScope().commandId);
				inner.Dispose();
				Assert.Equal(1u, tracker.CurrentScope().commandId);
			}
			Assert.Null(tracker.CurrentScope());
		}
	}
}
