/// <summary>
/// Checks that the licence covers a feature of the package before it is used, as FeatureGate
/// does for the backend: only the licence manager, once the licence server confirmed a key,
/// enables a feature. Nothing is enabled without a confirmed licence.
/// </summary>
public static class FeatureFlags
{
	/// <summary>
	/// The features of the package. The first values are the licence's feature bits that
	/// FeatureGate knows; the package adds its own after them. -1 (None) needs only a licence.
	/// </summary>
	public enum FeatureFlag
	{
		None = -1,
		Reader,
		Writer,
		Executor,
		Debugger,
		Auditor,
		Admin,
		AdvancedRefactoring,
		CustomCommands,
	}

	/// <summary>
	/// True when the licence covers the feature. When it does not and showMessage is set, the
	/// user is told why.
	/// </summary>
	public static bool IsFeatureEnabled(FeatureFlag feature, bool showMessage)
	{
		if (LicenseManager2.Instance.HasFeature((int)feature))
			return true;
		if (showMessage)
			MessageDialogs.ShowError("This feature requires a licence: " + feature + ". " + LicenseManager2.Instance.LastError, new object[0]);
		return false;
	}

	/// <summary>The same check as IsFeatureEnabled.</summary>
	public static bool a(FeatureFlag feature, bool showMessage)
	{
		return IsFeatureEnabled(feature, showMessage);
	}
}
