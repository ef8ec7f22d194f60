/*
 * Checks that SmartTagBackend keeps a dynamic smart tag alive when its span moves and disposes it
 * exactly once when it is removed. The view, snapshot and tag are fakes that answer a few calls
 * and throw NotSupportedException on any other.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using GalleRio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Xunit;

namespace Core.Tests.Editor
{
	public class SmartTagBackendTests
	{
		[Fact]
		public void MovingADynamicTagKeepsItAliveUntilItIsRemoved()
		{
			var snapshot = FakeObject<ITextSnapshot>.Create((m, a) =>
			{
				switch (m)
				{
					case "get_Length": return 100;
					case "CreateTrackingSpan": return FakeObject<ITrackingSpan>.Create((m2, a2) => throw new NotSupportedException(m2));
					default: throw new NotSupportedException(m);
				}
			});
			var view = FakeObject<ITextView>.Create((m, a) => m == "get_TextSnapshot" ? snapshot : throw new NotSupportedException(m));
			int disposed = 0;
			IUniversalSmartTag tag = null;
			// Equals and GetHashCode are answered by reference, so the tag compares equal only to
			// itself.
			tag = FakeObject<IUniversalSmartTag>.Create((m, a) =>
			{
				switch (m)
				{
					case "Dispose": disposed++; return null;
					case "GetHashCode": return 1;
					case "Equals": return ReferenceEquals(a[0], tag);
					default: throw new NotSupportedException(m);
				}
			});

			// The thread's SynchronizationContext is restored in finally, so whatever context is
			// current after the backend and DoEvents have run does not carry over to later tests
			// on this thread.
			var old = SynchronizationContext.Current;
			try
			{
				// The backend posts its work to the GUI thread's queue; DoEvents runs it here.
				var backend = new SmartTagBackend(view);
				backend.AddDynamicTag(tag, new FlatSpan { Start = 10, Length = 5 });
				backend.UpdateDynamicTag(tag, new FlatSpan { Start = 20, Length = 5 }, false);
				Application.DoEvents();
				// The move has been processed and the tag is still not disposed; only
				// RemoveDynamicTag, followed by another DoEvents, disposes it.
				Assert.Equal(0, disposed);
				backend.RemoveDynamicTag(tag);
				Application.DoEvents();
				Assert.Equal(1, disposed);
			}
			finally
			{
				SynchronizationContext.SetSynchronizationContext(old);
			}
		}
	}
}
