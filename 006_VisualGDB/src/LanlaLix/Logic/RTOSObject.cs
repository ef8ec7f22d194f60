/*
 * Describes how objects of given native types are selected, presented and transformed.
 */
namespace LanlaLix.Logic
{
	public struct RTOSObject
	{
		public string[] NativeTypes;
		public RTOSObjectSelectionMode SelectionMode;
		public RTOSObjectPresentation[] PresentationForms;
		public AddressTransformation[] Transformations;
	}
}
