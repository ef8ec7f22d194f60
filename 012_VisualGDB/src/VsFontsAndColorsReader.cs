/*
 * Reads editor and environment colors and fonts from the host's font-and-color storage and theme
 * service, and packs them into settings objects for code, memory, completion and output views.
 * Each settings method opens a storage category read-only with defaults loaded and reads named
 * items. It closes the category in a finally block before opening another. Stored color codes go
 * through DecodeColor, which resolves them to RGB with the font-and-color utilities. Themed colors
 * come from IVsUIShell5 and fall back to Color.Empty.
 */
using System;
using GalleRio.CppEngine;
using System.Drawing;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE80;
using VelmeNex.WPF;

internal class VsFontsAndColorsReader : IFontsAndColorsReader
{
	/// <summary>
	/// ReadColorPair compares stored foreground and background codes against these markers. It
	/// writes the two custom values back so that an item inherits from the fallback pair.
	/// </summary>
	private const uint MAGIC_FOREGROUND_COLOR = 0x02000000;
	private const uint MAGIC_BACKGROUND_COLOR = 0x02000000;
	private const uint MAGIC_CUSTOM_FOREGROUND_COLOR = 0x01000000;
	private const uint MAGIC_CUSTOM_BACKGROUND_COLOR = 0x01000001;

	private readonly DravidorLanguageService _servicePackage;
	public VsFontsAndColorsReader(DravidorLanguageService servicePackage)
	{
		_servicePackage = servicePackage;
	}
	
	object GetService(Type t) => _servicePackage.GetService(t);

	/// <summary>
	/// Chooses by the major number of DTE.Version: 11 or above gives the first GUID. A lower or
	/// unparsable version, or a missing DTE, gives the second.
	/// </summary>
	public Guid GetFontCategoryGuid()
	{
		var dte = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
		if(dte != null && ParseVersion(dte.Version) >= 11)
			return new Guid("{E0187991-B458-4F7E-8CA9-42C9A573B56C}");
		else
			return new Guid("{A27B4E24-A735-4d1d-B8E7-9716E1E3D8E0}");
	}

	/// <summary>
	/// Returns the integer before the first dot, so "11.0" gives 11. Null, empty or non-numeric
	/// input gives 0.
	/// </summary>
	private static int ParseVersion(string s)
	{
		int result = 0;
		if(string.IsNullOrEmpty(s))
			return result;
		int dotIndex = s.IndexOf('.');
		if(dotIndex >= 0)
			s = s.Substring(0, dotIndex);
		int.TryParse(s, out result);
		return result;
	}

	/// <summary>
	/// Passes the same value as both the color and the automatic color. If the service is missing
	/// or the call fails, the exception is logged and the original encoded value is read as plain
	/// RGB.
	/// </summary>
	public Color DecodeColor(uint encoded, Guid cat)
	{
		try
		{
			var colorHelper = (IVsFontAndColorUtilities)GetService(typeof(SVsFontAndColorStorage));
			uint rgb;
			ErrorHandler.ThrowOnFailure(colorHelper.GetRGBOfEncodedColor(encoded, encoded, ref cat, out rgb));
			encoded = rgb;
		}
		catch (Exception ex)
		{
			Diagnostics2.DebugLog.LogException(ex, string.Format("failed to decode color #{0:x8}/{1}", encoded, cat));
		}
		return GetRGBColor(encoded);
	}

	/// <summary>
	/// Red comes from the low byte, green from the next and blue from the third; the top byte is
	/// ignored and alpha is 255. Example: 0x00FF8000 gives R=0x00, G=0x80, B=0xFF.
	/// </summary>
	private static Color GetRGBColor(uint encoded)
	{
		return Color.FromArgb((int)((encoded) & 0xFF), (int)((encoded >> 8) & 0xFF), (int)((encoded >> 16) & 0xFF));
	}

	/// <summary>
	/// A color stays default when GetItem fails or its valid flag is clear, and the given default
	/// color is used instead; a stored code equal to the plain marker also forces the default. When
	/// defaultPair is supplied, such a fallback rewrites the code to the custom marker, so the
	/// brush is copied from defaultPair. Example: "Memory Data" with no valid foreground takes the
	/// Plain Text pair's foreground brush, not Color.Black.
	/// </summary>
	private ColorPair ReadColorPair(IVsFontAndColorStorage store, string id, Guid cat, Color defaultFG, Color defaultBg, ColorPair? defaultPair = null)
	{
		var ci = new ColorableItemInfo[1];
		Color fg = new Color(), bg = new Color();
		if (ErrorHandler.Succeeded(store.GetItem(id, ci)))
		{
			if(ci[0].bForegroundValid != 0)
				fg = this.DecodeColor(ci[0].crForeground, cat);
			if(ci[0].bBackgroundValid != 0)
				bg = this.DecodeColor(ci[0].crBackground, cat);
		}
		// A color built by FromArgb never equals new Color(), so the first test holds only when no
		// color was read.
		if(fg == new Color() || ci[0].crForeground == MAGIC_FOREGROUND_COLOR)
		{
			fg = defaultFG;
			if(defaultPair != null)
				ci[0].crForeground = MAGIC_CUSTOM_FOREGROUND_COLOR;
		}

		if(bg == new Color() || ci[0].crBackground == MAGIC_BACKGROUND_COLOR)
		{
			bg = defaultBg;
			if(defaultPair != null)
				ci[0].crBackground = MAGIC_CUSTOM_BACKGROUND_COLOR;
		}

		ColorPair result = new ColorPair();
		if(ci[0].crForeground == MAGIC_CUSTOM_FOREGROUND_COLOR && defaultPair != null)
			result.Foreground = defaultPair.Value.Foreground;
		else
			result.Foreground = WPFTools.ToWPFBrush(fg);

		if (ci[0].crBackground == MAGIC_CUSTOM_BACKGROUND_COLOR && defaultPair != null)
			result.Background = defaultPair.Value.Background;
		else
			result.Background = WPFTools.ToWPFBrush(bg);

		return result;
	}

	/// <summary>
	/// Fills code colors in three storage passes. Keyword, String and Comment foregrounds come from
	/// the font category, Plain Text and Selected Text from the text editor category, and the
	/// urlformat link color from the editor category. Items that fail to load or lack a valid flag
	/// keep the result's initial values.
	/// </summary>
	public CodeVisualSettings GetCodeVisualSettings()
	{
		CodeVisualSettings result = new CodeVisualSettings();

		Guid g = GetFontCategoryGuid();
		var store = (GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage);

		if (store != null)
		{
			if(store.OpenCategory(ref g,(uint)(__FCSTORAGEFLAGS.FCSF_LOADDEFAULTS | __FCSTORAGEFLAGS.FCSF_READONLY)) == 0)
			{
				try
				{
					// The one-element array is reused for all three items; each GetItem overwrites
					// it, and a foreground is copied only when its valid flag is set.
					var ci = new ColorableItemInfo[1];

					if (ErrorHandler.Succeeded(store.GetItem("Keyword", ci)))
						if(ci[0].bForegroundValid != 0)
							result.Keyword = this.DecodeColor(ci[0].crForeground, g);

					if (ErrorHandler.Succeeded(store.GetItem("String", ci)))
						if(ci[0].bForegroundValid != 0)
							result.String = this.DecodeColor(ci[0].crForeground, g);

					if(ErrorHandler.Succeeded(store.GetItem("Comment", ci)))
						if (ci[0].bForegroundValid != 0)
							result.Comment = this.DecodeColor(ci[0].crForeground, g);
				}
				finally
				{
					store.CloseCategory();
				}
			}

			var textEditorCategory = DefaultTextCategory;
			if (store != null && ErrorHandler.Succeeded(store.OpenCategory(ref textEditorCategory, (uint)(__FCSTORAGEFLAGS.FCSF_LOADDEFAULTS | __FCSTORAGEFLAGS.FCSF_READONLY))))
			{
				try
				{
					var ci = new ColorableItemInfo[1];
					if (ErrorHandler.Succeeded(store.GetItem("Plain Text", ci)))
					{
						if (ci[0].bForegroundValid != 0)
							result.NormalText = this.DecodeColor(ci[0].crForeground, g);
						if (ci[0].bBackgroundValid != 0)
							result.TextEditorBackground = this.DecodeColor(ci[0].crBackground, g);
					}

					if (ErrorHandler.Succeeded(store.GetItem("Selected Text", ci)))
					{
						if (ci[0].bForegroundValid != 0)
							result.SelectionForeground = this.DecodeColor(ci[0].crForeground, g);
						if (ci[0].bBackgroundValid != 0)
							result.SelectionBackground = this.DecodeColor(ci[0].crBackground, g);
					}
				}
				finally
				{
					store.CloseCategory();
				}
			}

			var hyperlinkCategory = EditorCategory;
			if (store != null && ErrorHandler.Succeeded(store.OpenCategory(ref hyperlinkCategory, (uint)(__FCSTORAGEFLAGS.FCSF_LOADDEFAULTS | __FCSTORAGEFLAGS.FCSF_READONLY))))
			{
				try
				{
					var ci = new ColorableItemInfo[1];
					if (ErrorHandler.Succeeded(store.GetItem("urlformat", ci)) && ci[0].bForegroundValid != 0)
						result.Link = this.DecodeColor(ci[0].crForeground, g);
				}
				finally
				{
					store.CloseCategory();
				}
			}
		}

		// Theme colors are read even when the storage service is missing, since they come from the
		// UI shell. Each is Color.Empty when theming is unavailable or the entry is undefined.
		var envCat = new Guid("{624ed9c3-bdfd-41fa-96c3-7c824ea32e3d}");
		result.Grid = GetThemedColor(envCat, "ToolWindowContentGrid", true);
		result.ControlBackground = GetThemedColor(envCat, "CommandShelfBackgroundGradientMiddle", true);
		result.ComboBoxText = GetThemedColor(envCat, "ComboBoxText", true);
		result.ComboBoxBackground = GetThemedColor(envCat, "ComboBoxBackground", true);
		result.ComboBoxBorder = GetThemedColor(envCat, "ComboBoxBorder", true);
		result.ComboBoxGlyph = GetThemedColor(envCat, "ComboBoxGlyph", true);
		result.ComboBoxMouseDownBackground = GetThemedColor(envCat, "ComboBoxMouseDownBackground", true);
		result.ComboBoxMouseDownBorder = GetThemedColor(envCat, "ComboBoxMouseDownBorder", true);
		result.ComboBoxMouseOverBackground = GetThemedColor(envCat, "ComboBoxMouseOverBackgroundMiddle1", true);
		result.ComboBoxMouseOverBorder = GetThemedColor(envCat, "ComboBoxMouseOverBorder", true);
		result.ComboBoxMouseOverGlyph = GetThemedColor(envCat, "ComboBoxMouseOverGlyph", true);
		result.ToolWindowBackground = GetThemedColor(envCat, "ToolWindowBackground", true);
		result.ToolWindowText = GetThemedColor(envCat, "ToolWindowText", true);
		// Only tool window text gets a system-color fallback; the other themed entries may stay
		// Empty.
		if(result.ToolWindowText == Color.Empty)
			result.ToolWindowText = SystemColors.ControlText;

		var textStudioCategory = new Guid("{de7b1121-99a4-4708-aedf-15f40c9b332f}");
		result.AdvancedListItemSelectionBackground = GetThemedColor(textStudioCategory, "PopupHover", true);
		result.AdvancedListItemBackground = GetThemedColor(textStudioCategory, "Popup", true);
		result.AdvancedListItemForeground = GetThemedColor(textStudioCategory, "Popup", false);

		var commandWindowCategory = new Guid("{EE1BE240-4E81-4beb-8EEA-54322B6B1BF5}");
		if (store != null && ErrorHandler.Succeeded(store.OpenCategory(ref commandWindowCategory, (uint)(__FCSTORAGEFLAGS.FCSF_LOADDEFAULTS | __FCSTORAGEFLAGS.FCSF_READONLY))))
			{
				try
				{
					var lfont = new LOGFONTW[1];
					var fi = new FontInfo[1];
					// The font is set only when both the face name and the point size are reported
					// valid.
					if (ErrorHandler.Succeeded(store.GetFont(lfont, fi)) && fi[0].bFaceNameValid != 0 && fi[0].bPointSizeValid != 0)
						result.CommandWindowFont = new System.Drawing.Font(fi[0].bstrFaceName, fi[0].wPointSize);
				}
				finally
				{
					store.CloseCategory();
				}
			}
		
		return result;
	}

	public Color GetThemedColor(Guid color, string element, bool background)
	{
		// The shell is looked up once and cached. On shells without theming the IVsUIShell5 lookup
		// gives null, and TryGetThemedColor then returns Color.Empty.
		if (_shell == null)
			_shell = GetService(typeof(SVsUIShell)) as IVsUIShell;
		return TryGetThemedColor(_shell as IVsUIShell5, color, element, background);
	}

	public readonly static Guid DefaultTextCategory = new Guid("{58E96763-1D3B-4E05-B6BA-FF7115FD0B7B}");
	public readonly static Guid EditorCategory = new Guid("{A27B4E24-A735-4D1D-B8E7-9716E1E3D8E0}");

	/// <summary>
	/// GetThemedColor caches the shell here. It stays null if the service is unavailable, and then
	/// the lookup repeats on each call.
	/// </summary>
	private IVsUIShell _shell;

	private Color GetVSSysColorEx(IVsUIShell2 shell, __VSSYSCOLOREX color)
	{
		uint res;
		ErrorHandler.ThrowOnFailure(shell.GetVSSysColorEx((int)color, out res));
		return GetRGBColor(res);
	}

	/// <summary>
	/// A returned 0xFF000000 is treated as no color. Any exception, including one raised by a null
	/// shell, also yields Color.Empty, so callers test for Empty instead of catching.
	/// </summary>
	public static Color TryGetThemedColor(IVsUIShell5 shell,  Guid category, string name, bool background)
	{
		try
		{
			uint v = shell.GetThemedColor(ref category, name, (uint)(background ? __THEMEDCOLORTYPE.TCT_Background : __THEMEDCOLORTYPE.TCT_Foreground));
			if (v == 0xFF000000u)
				return Color.Empty;
			return GetRGBColor(v);
		}
		catch
		{ }
		return Color.Empty;
	}

	/// <summary>
	/// Same lookup as TryGetThemedColor, but keeps the raw packed value. Null stands for both the
	/// 0xFF000000 result and any failure.
	/// </summary>
	public static uint? TryGetThemedColorValue(IVsUIShell5 shell,  Guid category, string name, bool background)
	{
		try
		{
			uint v = shell.GetThemedColor(ref category, name, (uint)(background ? __THEMEDCOLORTYPE.TCT_Background : __THEMEDCOLORTYPE.TCT_Foreground));
			if (v == 0xFF000000u)
				return null;
			return v;
		}
		catch
		{ }
		return null;
	}

	/// <summary>
	/// Plain Text is read first and becomes the fallback pair for the four memory items, so memory
	/// colors without a valid value inherit the plain-text brushes. It and Selected Text come from
	/// the text editor category, or from the font category if that one fails to open. The memory
	/// items and the font always come from the font category.
	/// </summary>
	public MemoryVisualSettings GetMemoryVisualSettings()
	{
		Guid g = GetFontCategoryGuid();

		MemoryVisualSettings result = new MemoryVisualSettings();
		var store = (GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage);
		var textEditorCategory = DefaultTextCategory;

		// If neither category opens, pair keeps its default value and Selection is not set.
		ColorPair pair = new ColorPair();
		if (store != null)
			if (ErrorHandler.Succeeded(store.OpenCategory(ref textEditorCategory, (uint)(__FCSTORAGEFLAGS.FCSF_LOADDEFAULTS | __FCSTORAGEFLAGS.FCSF_READONLY))) || 
				ErrorHandler.Succeeded(store.OpenCategory(ref g,(uint)(__FCSTORAGEFLAGS.FCSF_LOADDEFAULTS | __FCSTORAGEFLAGS.FCSF_READONLY))))
			{
				try
				{
					pair = ReadColorPair(store, "Plain Text", textEditorCategory, Color.Black, Color.White);
					result.Selection = ReadColorPair(store, "Selected Text", textEditorCategory, SystemColors.HighlightText, SystemColors.Highlight);
				}
				finally
				{
					store.CloseCategory();
				}
			}

			if (store != null)
				if (store.OpenCategory(ref g,(uint)(__FCSTORAGEFLAGS.FCSF_LOADDEFAULTS | __FCSTORAGEFLAGS.FCSF_READONLY)) == 0)
				{
					try
					{
						result.Address = ReadColorPair(store, "Memory Address", g, Color.Black, Color.White, pair);
						result.Data = ReadColorPair(store, "Memory Data", g, Color.Black, Color.White, pair);
						result.ChangedData = ReadColorPair(store, "Memory Changed", g, Color.Red, Color.White, pair);
						result.UnreadableData = ReadColorPair(store, "Memory Unreadable", g, Color.DarkGray, Color.White, pair);

						var lfont = new LOGFONTW[1];
						var fi = new FontInfo[1];
						if (ErrorHandler.Succeeded(store.GetFont(lfont, fi)))
							if (fi[0].bFaceNameValid != 0)
							{
								result.Font = new System.Windows.Media.Typeface(fi[0].bstrFaceName);
								// Converts points to WPF units at 96 per inch; for example, 9 pt
								// gives 9 * 96 / 72 = 12.0.
								result.FontSize = fi[0].wPointSize * 96 / 72.0;
							}
							else
							{
								// Consolas at 10 pt (about 13.33 units) is used when the face name
								// is not valid. If GetFont itself fails, neither Font nor FontSize
								// is set.
								result.Font = new System.Windows.Media.Typeface("Consolas");
								result.FontSize = 10.0 * 96 / 72.0;
							}
					}
					finally
					{
						store.CloseCategory();
					}
				}

				return result;
	}

	/// <summary>
	/// Starts from the shell's system colors and overrides them with theme colors when the shell
	/// implements IVsUIShell5. Without it, the list and selected-text colors stay Color.Empty. A
	/// failing GetVSSysColorEx call throws out of this method, while failures while reading the
	/// font are swallowed.
	/// </summary>
	public CodeCompletionVisualSettings GetCompletionVisualSettings()
	{
		var store = (GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage);
		var result = new CodeCompletionVisualSettings();
		var ui = (IVsUIShell2)GetService(typeof(SVsUIShell));

		result.ToolTipColor = GetVSSysColorEx(ui, __VSSYSCOLOREX.VSCOLOR_SCREENTIP_BACKGROUND);
		result.ToolTipText = GetVSSysColorEx(ui, __VSSYSCOLOREX.VSCOLOR_SCREENTIP_TEXT);
		result.ToolTipFrame = GetVSSysColorEx(ui, __VSSYSCOLOREX.VSCOLOR_SCREENTIP_BORDER);
		result.HyperlinkColor = GetVSSysColorEx(ui, __VSSYSCOLOREX.VSCOLOR_PANEL_HYPERLINK);
		result.ListColor = Color.Empty;
		result.ListTextColor = Color.Empty;
		result.SelectedTextBackground = Color.Empty;
		result.SelectedTextColor = Color.Empty;

		var s5 = ui as IVsUIShell5;
		if (s5 != null)
		{
			var toolTipCatId = new Guid("624ed9c3-bdfd-41fa-96c3-7c824ea32e3d");
			result.ToolTipColor = TryGetThemedColor(s5, toolTipCatId, "ToolTip", true);
			result.ToolTipText = TryGetThemedColor(s5, toolTipCatId, "ToolTip", false);
			result.ToolTipFrame = TryGetThemedColor(s5, toolTipCatId, "ToolTipBorder", true);
			result.HyperlinkColor = TryGetThemedColor(s5, toolTipCatId, "PanelHyperlink", true);
			var listCatId = new Guid("92d153ee-57d7-431f-a739-0931ca3f7f70");
			result.ListColor = TryGetThemedColor(s5, listCatId, "ListItem", true);
			result.ListTextColor = TryGetThemedColor(s5, listCatId, "ListItem", false);
			result.SelectedTextBackground = TryGetThemedColor(s5, listCatId, "ListItemSelected", true);
			result.SelectedTextColor = TryGetThemedColor(s5, listCatId, "ListItemSelected", false);
		}

		// A null store, or a failing OpenCategory or GetFont, ends in the empty catch and leaves
		// Font unset. CloseCategory runs only if the category opened.
		try
		{
			var commandWindowCategory = new Guid("{C1614BB1-734F-4a31-BD42-5AE6275E16D2}");
			ErrorHandler.ThrowOnFailure(store.OpenCategory(ref commandWindowCategory, (uint)(__FCSTORAGEFLAGS.FCSF_LOADDEFAULTS | __FCSTORAGEFLAGS.FCSF_READONLY)));
			try
			{
				var lfont = new LOGFONTW[1];
				var fi = new FontInfo[1];
				ErrorHandler.ThrowOnFailure(store.GetFont(lfont, fi));
				result.Font = Font.FromLogFont(lfont[0]);
			}
			finally
			{
				store.CloseCategory();
			}
		}
		catch
		{ }

		return result;
	}

	/// <summary>
	/// All storage work sits in one try, so a missing store or a failed open or font read is
	/// logged. The result is then returned with the fields set before the failure; for example, if
	/// GetFont fails, TextColors stays unset.
	/// </summary>
	public OutputWindowVisualSettings GetOutputWindowVisualSettings()
	{
		var result = new OutputWindowVisualSettings();
		try
		{
			var store = (GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage);

			Diagnostics2.DebugLog.Trace("Querying output window style...");
			var guidOutputWindowGeneral = new Guid("{9973EFDF-317D-431c-8BC1-5E88CBFD4F7F}");
			ErrorHandler.ThrowOnFailure(store.OpenCategory(ref guidOutputWindowGeneral, (uint)(__FCSTORAGEFLAGS.FCSF_LOADDEFAULTS | __FCSTORAGEFLAGS.FCSF_READONLY)));
			try
			{
				var lfont = new LOGFONTW[1];
				var fi = new FontInfo[1];
				ErrorHandler.ThrowOnFailure(store.GetFont(lfont, fi));
				result.Font = Font.FromLogFont(lfont[0]);
				result.TextColors = ReadColorPair(store, "Plain Text", guidOutputWindowGeneral, Color.Black, Color.White);
			}
			finally
			{
				store.CloseCategory();
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.DebugLog.LogException(ex, "Failed to query output window colors");
		}
		return result;
	}

	/// <summary>
	/// Maps the highlight type to a colorable item name, with Macro and MacroWrite sharing one;
	/// other types return false with default colors. The item info comes through the active
	/// package's DTE. Decoding uses the reader attached to the active language service rather than
	/// this instance. The method returns true whenever it gets that far, even when neither valid
	/// flag is set, and then both colors are default.
	/// </summary>
	public bool GetSymbolResultHighlightColors(GalleRio.IntelliSense.HighlightBrushType type, out Color bg, out Color fg)
	{
		string id;
		switch (type)
		{
			case GalleRio.IntelliSense.HighlightBrushType.Normal:
				id = "DravidorCppNormalRef";
				break;
			case GalleRio.IntelliSense.HighlightBrushType.Write:
				id = "DravidorCppWriteRef";
				break;
			case GalleRio.IntelliSense.HighlightBrushType.Macro:
			case GalleRio.IntelliSense.HighlightBrushType.MacroWrite:
				id = "DravidorCppMacroRef";
				break;
			default:
				fg = bg = default(Color);
				return false;
		}

		var actualPackage = global::VisualGDB.VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(true, null);
		var dte = actualPackage?.GetService<EnvDTE.DTE, EnvDTE.DTE>();
		if (dte == null)
		{
			fg = bg = default(Color);
			return false;
		}
		var data = FontColorCacheResetter.GetColorableItemInfo(dte, actualPackage, id);

		var me = (CppLanguageService.CppLanguageServiceObject.ActiveService?.ServiceWrapper?.FontsAndColors) as VsFontsAndColorsReader;
		if (me == null)
		{
			fg = bg = default(Color);
			return false;
		}

		var g = me.GetFontCategoryGuid();
		if (data.bBackgroundValid != 0)
			bg = me.DecodeColor(data.crBackground, g);
		else
			bg = default(Color);
		if (data.bForegroundValid != 0)
			fg = me.DecodeColor(data.crForeground, g);
		else
			fg = default(Color);
		return true;
	}
}
