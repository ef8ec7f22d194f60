/*
 * Delegate that receives a WPF element and whether it is selected.
 */
using System.Windows;

public delegate void ElementClickHandler(UIElement element, bool selected);
