using VisualGDB.WPF.Embedded;

/// <summary>
/// The target group of an ESP-IDF project: a target group built against one SDK checkout.
/// </summary>
internal class IdfTargetGroup : TargetGroup
{
	/// <summary>The ESP-IDF checkout the group's components come from.</summary>
	public IDFCheckoutDatabase.IDFCheckout Checkout;
}
