using System.Windows;

/// <summary>An annotation that shows a WPF element between the lines of an editor.</summary>
public interface IAdornmentContent
{
	/// <summary>Makes the element to show; null when there is nothing to show.</summary>
	FrameworkElement CreateElement();

	/// <summary>Called when the editor removed the element, so the annotation can let go of it.</summary>
	void ReleaseElement(UIElement element);
}
