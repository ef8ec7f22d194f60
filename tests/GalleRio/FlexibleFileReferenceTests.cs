/*
 * Checks that a file reference keeps its unexpanded form only when one with variables is given,
 * hands that form back with backslash separators, and gives the expanded path from ToString.
 */
using GalleRio;
using Xunit;

namespace Core.Tests.GalleRio
{
	public class FlexibleFileReferenceTests
	{
		[Fact]
		public void UnexpandedFormIsKeptOnlyWhenItHasVariables()
		{
			var withVariables = new FlexibleFileReference("/home/u/bsp/startup.c", "$(BSP_ROOT)/startup.c");
			Assert.True(withVariables.HasVariables);
			Assert.Equal("$(BSP_ROOT)\\startup.c", withVariables.UnexpandedFormIfRelevant);
			Assert.Equal("/home/u/bsp/startup.c", withVariables.ToString());

			var plain = new FlexibleFileReference("/home/u/main.c");
			Assert.False(plain.HasVariables);
			Assert.Null(plain.UnexpandedFormIfRelevant);
			// Passing null as the unexpanded form behaves like the one-argument constructor: no
			// variables are recorded.
			Assert.False(new FlexibleFileReference("/home/u/main.c", null).HasVariables);
		}
	}
}
