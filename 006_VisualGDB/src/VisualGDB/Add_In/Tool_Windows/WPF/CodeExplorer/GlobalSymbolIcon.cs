/*
 * Icons for symbols and related items in the Code Explorer. None is the value 0, so an icon field
 * that was never set reads as None.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using GalleRio.Settings;


namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	public enum GlobalSymbolIcon
	{
		None, Template, Field, Method, Type, Typedef, Constant, Namespace, ClassUp, ClassDown,
		CallIn, CallOut, MethodUp, MethodDown, FieldLeft, FieldRight, PointerUp, PointerDown,
		Include, PreprocessorMacro, CodeBlock, Comment, Brace, Region, Hash, List, File, Module,
		TextFile, Reference, ReferenceLeft, ReferenceRight, NewClass, NewField, ClassAlt
	}
}
