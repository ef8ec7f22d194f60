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
		public void AnEditOnALineAboveAnInterfaceTagMovesTheTagDown()
		{
			var lines = FakeObject<Microsoft.VisualStudio.TextManager.Interop.IVsTextLines>.Create((m, a) =>
			{
				// Every line is 20 characters long.
				a[1] = m == "GetPositionOfLine" ? (int)a[0] * 21 : 20;
				return 0;
			});
			var buffer = FakeObject<ITextBuffer>.Create((m, a) => m == "GetTextLines" ? lines : throw new NotSupportedException(m));
			var tag = new ImplementInterfaceSmartTag(buffer, null, new ZalmeZa.SourceCoordinates(2, 6), default, default, "IFoo", null, null);

			// A new line typed at the end of line 0.
			var action = tag.Resolve(buffer, new ZalmeZa.TextChange(new ZalmeZa.SourceCoordinates(0, 20), new ZalmeZa.SourceCoordinates(0, 20), new ZalmeZa.SourceCoordinates(1, 0)), out var result);
			Assert.Equal(SmartTagAction.Insert, action);
			Assert.Equal(3 * 21 + 6, result.Span.Start);
		}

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

			var old = SynchronizationContext.Current;
			try
			{
				// The backend posts its work to the GUI thread's queue; DoEvents runs it here.
				var backend = new SmartTagBackend(view);
				backend.AddDynamicTag(tag, new FlatSpan { Start = 10, Length = 5 });
				backend.UpdateDynamicTag(tag, new FlatSpan { Start = 20, Length = 5 }, false);
				Application.DoEvents();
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
