namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// Where a live variable's value comes from when it is asked for.
	/// </summary>
	public enum LiveVariableQueryMode
	{
		/// <summary>The last polled value; the target is read only when nothing was polled yet.</summary>
		UseCacheIfAvailable,
		/// <summary>The last polled value, or an invalid value when there is none.</summary>
		UseCacheOrReturnNull,
		/// <summary>The target's memory is read now.</summary>
		QueryDirectly,
	}
}
