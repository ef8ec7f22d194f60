/*
 * Gives the navigation bar client two scopes, with one and three leaves, and checks that once the
 * caret moves into the second scope the method combo reports three entries.
 */
using System;
using GalleRio.GUI;
using Microsoft.VisualStudio.TextManager.Interop;
using Xunit;

namespace Core.Tests.Editor
{
	public class NavigationBarClientTests
	{
		/// <summary>
		/// Each fake scope answers only its Leaves getter, with an array of null leaves of the
		/// given length; any other member throws.
		/// </summary>
		static IScopeItem Scope(int leaves) => FakeObject<IScopeItem>.Create((m, a) => m == "get_Leaves" ? new ILeafItem[leaves] : throw new NotSupportedException(m));

		[Fact]
		public void MovingTheCaretToAnotherScopeListsThatScopesMethods()
		{
			var client = new Microsoft.VisualStudio.NavigationBarClient(null, null, 0, IntPtr.Zero);
			client.SetScopeList(new[] { Scope(1), Scope(3) }, null);
			uint methods = 0;
			// The bar asks the client for the method combo's entries as it refreshes it.
			client.SetDropdownBar(FakeObject<IVsDropdownBar>.Create((m, a) =>
			{
				// Combo index 1 is the method combo, and only its refresh records the count.
				if (m == "RefreshCombo" && (int)a[0] == 1)
					client.GetComboAttributes(1, out methods, out _, out _);
				return 0;
			}));
			client.UpdateActiveScope(0, 0);
			client.UpdateActiveScope(1, 2);
			Assert.Equal(3u, methods);
		}
	}
}
