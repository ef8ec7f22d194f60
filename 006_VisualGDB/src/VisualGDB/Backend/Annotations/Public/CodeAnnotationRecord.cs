/*
 * Binds one annotation to its source coordinates; CodeAnnotationSet holds an array of these
 * records.
 */
using ZalmeZa;
using GalleRio;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using VisualGDB.Backend;


namespace VisualGDB.Backend.Annotations.Public
{
	public struct CodeAnnotationRecord
	{
		public SourceCoordinates Location;
		public ICodeAnnotation Annotation;
	}

}
