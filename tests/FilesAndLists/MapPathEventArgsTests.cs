/*
 * Checks that IsSubstitutionAllowed is true when any of the requested flags is in
 * AllowedTransformations. A new instance allows variables but not sysroot.
 */
using VelmeNex.WPF.FilesAndLists;
using Xunit;

namespace Core.Tests.FilesAndLists
{
	public class MapPathEventArgsTests
	{
		[Fact]
		public void SubstitutionIsAllowedWhenAnyRequestedKindIsAllowed()
		{
			var args = new MapPathEventArgs();
			Assert.True(args.IsSubstitutionAllowed(AutoPathTransformationTypes.SubstituteVariables));
			Assert.False(args.IsSubstitutionAllowed(AutoPathTransformationTypes.SubstituteSysroot));
			// The combined flag passes because its variables part is allowed.
			Assert.True(args.IsSubstitutionAllowed(AutoPathTransformationTypes.SubstituteSysrootAndVariables));

			// With None, even the combined request is refused.
			args.AllowedTransformations = AutoPathTransformationTypes.None;
			Assert.False(args.IsSubstitutionAllowed(AutoPathTransformationTypes.SubstituteSysrootAndVariables));
		}
	}
}
