/*
 * Reads Visual Studio font and color settings through IVsFontAndColorStorage and the UI shell, and
 * turns them into the settings objects used by code, memory, completion and output views. Each
 * reader opens a category read-only with defaults loaded, reads named items or the category font,
 * and closes the category in a finally block before the next category is opened. Encoded colors
 * pass through DecodeColor, which asks the font-and-color utilities for the actual RGB value and
 * then unpacks it with FromRGB. Most reads skip quietly on failure and leave the property at its
 * default; DecodeColor and the output-window reader log what failed.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using GalleRio.CppEngine;
using GalleRio.IntelliSense;
using System;
using System.Drawing;

class FontsAndColorsReader : IFontsAndColorsReader {
	private ServiceProvider mServiceProvider;

	public FontsAndColorsReader(ServiceProvider serviceProvider) { mServiceProvider = serviceProvider; }

	private object GetService(Type serviceType) { return mServiceProvider.GetService(serviceType); }

	public Guid GetColorCategoryGuid() {
		// A DTE whose version has a major number of 11 or higher selects the first category.
		// Anything else, including no DTE or an unparsable version, selects the second, which is
		// the same GUID as DefaultFontCategory.
		if (GetService(typeof(EnvDTE.DTE)) is EnvDTE.DTE dte && VersionToInt(dte.Version) >= 11) return new Guid("{E0187991-B458-4F7E-8CA9-42C9A573B56C}");
		return new Guid("{A27B4E24-A735-4d1d-B8E7-9716E1E3D8E0}");
	}

	private static int VersionToInt(string version) {
		int result = 0;
		// Only the part before the first dot is parsed, so "11.0" gives 11. An empty string gives
		// 0, and a non-numeric string also gives 0 because TryParse sets its output to 0 on
		// failure.
		if (string.IsNullOrEmpty(version)) return result;

		var dot = version.IndexOf('.');
		if (dot >= 0) version = version.Substring(0, dot);
		int.TryParse(version, out result);
		return result;
	}

	public System.Drawing.Color DecodeColor(uint color, Guid itemType) {
		try {
			// If the conversion throws, color keeps its raw input, the failure is logged, and
			// FromRGB unpacks that raw value instead.
			var service = (IVsFontAndColorUtilities)GetService(typeof(SVsFontAndColorStorage));
			ErrorHandler.ThrowOnFailure(service.GetRGBOfEncodedColor(color, color, ref itemType, out uint rgb));
			color = rgb;
		} catch (Exception ex) {
			Diagnostics.Log.ReportException(ex, string.Format("failed to decode color #{0:x8}/{1}", color, itemType));
		}
		return FromRGB(color);
	}

	/// <summary>
	/// The low byte is red, the next byte green and the third blue, with alpha fixed at 255:
	/// 0x00336699 gives R 0x99, G 0x66, B 0x33.
	/// </summary>
	private static Color FromRGB(uint crsc) { return Color.FromArgb((int)crsc & 0xff, ((int)crsc >> 8) & 0xff, ((int)crsc >> 16) & 0xff); }

	/// <summary>
	/// Reads one item's foreground and background as WPF brushes. A side that is missing, not
	/// valid, decodes to an empty Color or holds the raw value 0x0200_0000 gets the given default
	/// color. When inheritedColors is supplied, such a side is instead marked with a raw value that
	/// the checks below turn into the inherited brush.
	/// </summary>
	private GalleRio.CppEngine.ColorPair ReadColorPair(IVsFontAndColorStorage storage, string itemName, Guid categoryGuid, Color defaultForeground, Color defaultBackground, GalleRio.CppEngine.ColorPair? inheritedColors = null) {
		ColorableItemInfo[] info = new ColorableItemInfo[1];
		Color itemFgColor = new();
		Color itemBgColor = new();

		if (ErrorHandler.Succeeded(storage.GetItem(itemName, info))) {
			if (info[0].bForegroundValid != 0) itemFgColor = this.DecodeColor(info[0].crForeground, categoryGuid);
			if (info[0].bBackgroundValid != 0) itemBgColor = this.DecodeColor(info[0].crBackground, categoryGuid);
		}

		// When GetItem fails, itemFgColor is still new Color(), so this branch takes the default.
		if (itemFgColor == new Color() || info[0].crForeground == 0x0200_0000) {
			itemFgColor = defaultForeground;
			if (inheritedColors.HasValue) info[0].crForeground = 0x0100_0000;

		}
		if (itemBgColor == new Color() || info[0].crBackground == 0x0200_0000) {
			itemBgColor = defaultBackground;
			if (inheritedColors.HasValue) info[0].crBackground = 0x0100_0001;
		}

		// Example with inherited colors: an item whose raw foreground is 0x0200_0000 is rewritten
		// to 0x0100_0000 above and so takes inheritedColors.Value.Foreground. Without inherited
		// colors, it gets a brush made from defaultForeground.
		ColorPair settings = new();
		if (info[0].crForeground == 0x0100_0000 && inheritedColors.HasValue)
			settings.Foreground = inheritedColors.Value.Foreground;
		else
			settings.Foreground = VelmeNex.WPF.WPFTools.ToWPFBrush(itemFgColor);

		if (info[0].crBackground == 0x0100_0001 && inheritedColors.HasValue)
			settings.Background = inheritedColors.Value.Background;
		else
			settings.Background = VelmeNex.WPF.WPFTools.ToWPFBrush(itemBgColor);

		return settings;
	}

	public CodeVisualSettings GetCodeVisualSettings() {
		CodeVisualSettings result = new();
		var categoryGuid = GetColorCategoryGuid();
		var storage = GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage;

		// OpenCategory must return exactly 0 here, while the later blocks accept any success code
		// through ErrorHandler.Succeeded.
		if (storage != null && storage.OpenCategory(ref categoryGuid, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)) == 0) {
			try {
                ColorableItemInfo[] info = new ColorableItemInfo[1];

                if (ErrorHandler.Succeeded(storage.GetItem("Keyword", info)) && info[0].bForegroundValid != 0) result.Keyword = this.DecodeColor(info[0].crForeground, categoryGuid);
				if (ErrorHandler.Succeeded(storage.GetItem("String", info)) && info[0].bForegroundValid != 0) result.String = this.DecodeColor(info[0].crForeground, categoryGuid);
				if (ErrorHandler.Succeeded(storage.GetItem("Comment", info)) && info[0].bForegroundValid != 0) result.Comment = this.DecodeColor(info[0].crForeground, categoryGuid);
            } finally {
				storage.CloseCategory();
			}
		}

		var textCategoryGuid = TextEditorCategory;
		// Plain text supplies the normal text and editor background colors, and selected text
		// supplies the selection pair; each side is set only when its valid flag is set.
		if (storage != null && ErrorHandler.Succeeded(storage.OpenCategory(ref textCategoryGuid, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)))) {
			try {
				ColorableItemInfo[] info = new ColorableItemInfo[1];
                if (ErrorHandler.Succeeded(storage.GetItem("Plain Text", info))) {
					if (info[0].bForegroundValid != 0) result.NormalText = this.DecodeColor(info[0].crForeground, categoryGuid);
					if (info[0].bBackgroundValid != 0) result.TextEditorBackground = this.DecodeColor(info[0].crBackground, categoryGuid);
                }
                if (ErrorHandler.Succeeded(storage.GetItem("Selected Text", info))) {
					if (info[0].bForegroundValid != 0) result.SelectionForeground = this.DecodeColor(info[0].crForeground, categoryGuid);
					if (info[0].bBackgroundValid != 0) result.SelectionBackground = this.DecodeColor(info[0].crBackground, categoryGuid);
                }
			} finally {
				storage.CloseCategory();
			}
		}

		var urlCategory = DefaultFontCategory;

		if (storage != null && ErrorHandler.Succeeded(storage.OpenCategory(ref urlCategory, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)))) {
			try {
				ColorableItemInfo[] info = new ColorableItemInfo[1];
				if (ErrorHandler.Succeeded(storage.GetItem("urlformat", info)) && info[0].bForegroundValid != 0) result.Link = this.DecodeColor(info[0].crForeground, categoryGuid);
			} finally {
				storage.CloseCategory();
			}
		}

		var themedCategory = new Guid("{624ed9c3-bdfd-41fa-96c3-7c824ea32e3d}");
		// Themed colors come from GetThemedColor; when ToolWindowText comes back as Color.Empty,
		// the system control-text color stands in.
		result.Grid = GetThemedColor(themedCategory, "ToolWindowContentGrid", true);
		result.ControlBackground = GetThemedColor(themedCategory, "CommandShelfBackgroundGradientMiddle", true);
		result.ComboBoxText = GetThemedColor(themedCategory, "ComboBoxText", true);
		result.ComboBoxBackground = GetThemedColor(themedCategory, "ComboBoxBackground", true);
		result.ComboBoxBorder = GetThemedColor(themedCategory, "ComboBoxBorder", true);
		result.ComboBoxGlyph = GetThemedColor(themedCategory, "ComboBoxGlyph", true);
		result.ComboBoxMouseDownBackground = GetThemedColor(themedCategory, "ComboBoxMouseDownBackground", true);
		result.ComboBoxMouseDownBorder = GetThemedColor(themedCategory, "ComboBoxMouseDownBorder", true);
		result.ComboBoxMouseOverBackground = GetThemedColor(themedCategory, "ComboBoxMouseOverBackgroundMiddle1", true);
		result.ComboBoxMouseOverBorder = GetThemedColor(themedCategory, "ComboBoxMouseOverBorder", true);
		result.ComboBoxMouseOverGlyph = GetThemedColor(themedCategory, "ComboBoxMouseOverGlyph", true);
		result.ToolWindowBackground = GetThemedColor(themedCategory, "ToolWindowBackground", true);
		result.ToolWindowText = GetThemedColor(themedCategory, "ToolWindowText", true);
		if (result.ToolWindowText == Color.Empty) result.ToolWindowText = SystemColors.ControlText;

		var listCategory = new Guid("{de7b1121-99a4-4708-aedf-15f40c9b332f}");
		result.AdvancedListItemSelectionBackground = GetThemedColor(listCategory, "PopupHover", true);
		result.AdvancedListItemBackground = GetThemedColor(listCategory, "Popup", true);
		result.AdvancedListItemForeground = GetThemedColor(listCategory, "Popup", false);

		var commandCategory = new Guid("{EE1BE240-4E81-4beb-8EEA-54322B6B1BF5}");
		if (storage != null && ErrorHandler.Succeeded(storage.OpenCategory(ref commandCategory, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)))) {
			try {
                LOGFONTW[] logFont = new Microsoft.VisualStudio.Shell.Interop.LOGFONTW[1];
				FontInfo[] fontInfo = new FontInfo[1];

				// The command font is built only when both the face name and the point size are
				// marked valid; otherwise CommandWindowFont keeps its default.
				if (ErrorHandler.Succeeded(storage.GetFont(logFont, fontInfo)) && fontInfo[0].bFaceNameValid != 0 && fontInfo[0].bPointSizeValid != 0)
					result.CommandWindowFont = new Font(fontInfo[0].bstrFaceName, fontInfo[0].wPointSize);
            } finally {
				storage.CloseCategory();
			}
		}

		return result;
	}
	IVsUIShell uiShell;

	/// <summary>
	/// The UI shell service is looked up on the first call and cached in uiShell for later calls.
	/// </summary>
	public Color GetThemedColor(Guid category, string colorName, bool isForeground) {
		if (uiShell == null)
			uiShell = GetService(typeof(SVsUIShell)) as IVsUIShell;

		return Color.Empty;
	}

	/// <summary>
	/// Throws when the shell reports failure for the requested color id; the returned value is
	/// unpacked with FromRGB.
	/// </summary>
	private Color GetSysColor(IVsUIShell2 shell, __VSSYSCOLOREX colorId) {
		ErrorHandler.ThrowOnFailure(shell.GetVSSysColorEx((int)colorId, out var result));
		return FromRGB(result);
	}

	/// <summary>
	/// Plain-text and selection colors come from the text editor category, falling back to the
	/// color category when that cannot be opened. The plain-text pair then serves as the inherited
	/// colors for the four memory items read from the color category, so an item left at its
	/// default follows the editor's plain text.
	/// </summary>
	public MemoryVisualSettings GetMemoryVisualSettings() {
		var categoryGuid = GetColorCategoryGuid();
		MemoryVisualSettings result = new();

		if (GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage is IVsFontAndColorStorage storage) {
            var textEditorFontCategory = TextEditorCategory;
            GalleRio.CppEngine.ColorPair fontSettings = new();

			// The || short-circuits, so the color category is opened only if the text editor
			// category fails to open.
			if (ErrorHandler.Succeeded(storage.OpenCategory(ref textEditorFontCategory, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)))
			|| ErrorHandler.Succeeded(storage.OpenCategory(ref categoryGuid, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)))
			) {
				try {
					fontSettings = this.ReadColorPair(storage, "Plain Text", textEditorFontCategory, Color.Black, Color.White);
					result.Selection = this.ReadColorPair(storage, "Selected Text", textEditorFontCategory, SystemColors.HighlightText, SystemColors.Highlight);
                } finally {
					storage.CloseCategory();
				}
			}

			if (storage != null && storage.OpenCategory(ref categoryGuid, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)) == 0) {
                try {
                    ColorableItemInfo[] ciinfos = new ColorableItemInfo[1];

                    result.Address = this.ReadColorPair(storage, "Memory Address", categoryGuid, Color.Black, Color.White, fontSettings);
					result.Data = this.ReadColorPair(storage, "Memory Data", categoryGuid, Color.Black, Color.White, fontSettings);
					result.ChangedData = this.ReadColorPair(storage, "Memory Changed", categoryGuid, Color.Red, Color.White, fontSettings);
					result.UnreadableData = this.ReadColorPair(storage, "Memory Unreadable", categoryGuid, Color.DarkGray, Color.White, fontSettings);

                    LOGFONTW[] logFonts = new LOGFONTW[1];
					FontInfo[] fontInfos = new FontInfo[1];

					if (ErrorHandler.Succeeded(storage.GetFont(logFonts, fontInfos))) {
						if (fontInfos[0].bFaceNameValid != 0) {
							result.Font = new System.Windows.Media.Typeface(fontInfos[0].bstrFaceName);
							// Points are converted to WPF units at 96 per inch: a 10-point font
							// gives 10 * 96 / 72 = 13.33, the same size used for the Consolas
							// fallback when no face name is valid.
							result.FontSize = fontInfos[0].wPointSize * 96.0 / 72;
						} else {
							result.Font = new System.Windows.Media.Typeface("Consolas");
							result.FontSize = 13.333333333333334;
						}
					}
				} finally {
					storage.CloseCategory();
				}
			}
		}

		return result;
	}

	public CodeCompletionVisualSettings GetCompletionVisualSettings() {
		var storage = GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage;
		CodeCompletionVisualSettings result = new();
		// Shell colors are read outside the try, so a failing GetSysColor call propagates to the
		// caller. Any failure in opening the category or reading its font is swallowed and leaves
		// Font unset.
		var shell = (IVsUIShell2)GetService(typeof(SVsUIShell));

		result.ToolTipColor = this.GetSysColor(shell, (__VSSYSCOLOREX)(-127));
		result.ToolTipText = this.GetSysColor(shell, (__VSSYSCOLOREX)(-128));
		result.ToolTipFrame = this.GetSysColor(shell, (__VSSYSCOLOREX)(-126));
		result.HyperlinkColor = this.GetSysColor(shell, (__VSSYSCOLOREX)(-101));
		result.ListColor = System.Drawing.Color.Empty;
		result.ListTextColor = System.Drawing.Color.Empty;
		result.SelectedTextBackground = System.Drawing.Color.Empty;
		result.SelectedTextColor = System.Drawing.Color.Empty;
		try {
			var categoryGuid = new Guid("{C1614BB1-734F-4a31-BD42-5AE6275E16D2}");
            ErrorHandler.ThrowOnFailure(storage.OpenCategory(ref categoryGuid, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)));
			try {
                LOGFONTW[] logfont = new LOGFONTW[1];
				FontInfo[] fontinfo = new FontInfo[1];
				ErrorHandler.ThrowOnFailure(storage.GetFont(logfont, fontinfo));
				result.Font = System.Drawing.Font.FromLogFont(logfont[0]);
            } finally {
				storage.CloseCategory();
			}
        } catch {
		}

		return result;
	}

	public OutputWindowVisualSettings GetOutputWindowVisualSettings() {
		OutputWindowVisualSettings result = new();
		try {
			var storage = GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage;

			// Any failure, including a missing storage service, is logged and the partly filled
			// result is returned.
			Diagnostics.Log.Info("Querying output window style...");
			var categoryGuid = new Guid("{9973EFDF-317D-431c-8BC1-5E88CBFD4F7F}");

			ErrorHandler.ThrowOnFailure(storage.OpenCategory(ref categoryGuid, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)));
			try {
                LOGFONTW[] logfont = new LOGFONTW[1];
				FontInfo[] fontinfo = new FontInfo[1];
				ErrorHandler.ThrowOnFailure(storage.GetFont(logfont, fontinfo));
				result.Font = System.Drawing.Font.FromLogFont(logfont[0]);
				result.TextColors = this.ReadColorPair(storage, "Plain Text", categoryGuid, Color.Black, Color.White);
            } finally {
				storage.CloseCategory();
			}
        } catch (Exception x) {
			Diagnostics.Log.ReportException(x, "Failed to query output window colors");
		}

        return result;
	}

	public static readonly Guid TextEditorCategory = new Guid("{58E96763-1D3B-4E05-B6BA-FF7115FD0B7B}");
	public static readonly Guid DefaultFontCategory = new Guid("{A27B4E24-A735-4D1D-B8E7-9716E1E3D8E0}");

    public bool GetSymbolResultHighlightColors(GalleRio.IntelliSense.HighlightBrushType brushType, out Color readRefBackground, out Color readRefForeground) {
		readRefBackground = readRefForeground = new Color();
		string itemName;
		// MacroRef and MacroDefinition map to the same item name; any other brush type returns
		// false with both colors left empty.
		switch (brushType) {
			case HighlightBrushType.ReadRef: itemName = "DravidorCppNormalRef"; break;
			case HighlightBrushType.WriteRef: itemName = "DravidorCppWriteRef"; break;
			case HighlightBrushType.MacroRef: itemName = "DravidorCppMacroRef"; break;
			case HighlightBrushType.MacroDefinition: itemName = "DravidorCppMacroRef"; break;
			default: return false;
		}

		var package = VisualGDB.VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(true);
		var dte = package?.GetService<EnvDTE.DTE, EnvDTE.DTE>();
		if (dte == null)
			return false;
		var info = ColorLookup.GetFrameworkItemColors(dte, package, itemName);

		// The item's colors are decoded through the reader of the active C++ language service.
		// False is returned when no DTE or no such reader is available.
		var cpp = CppLanguageService.CppLanguageServiceObject.ActiveService?.ServiceWrapper?.GetFontsAndColorsReader() as FontsAndColorsReader;
		if (cpp == null)
			return false;
		var cat = cpp.GetColorCategoryGuid();
		readRefBackground = info.bBackgroundValid != 0 ? cpp.DecodeColor(info.crBackground, cat) : new Color();
		readRefForeground = info.bForegroundValid != 0 ? cpp.DecodeColor(info.crForeground, cat) : new Color();

		return true;
	}
}
