/*
 * Returns the annotation set for a source file path, and is released through Dispose.
 */
using ZalmeZa;
using System;

namespace VisualGDB.Backend.Annotations.Public
{
	public interface IEmbeddedCodeAnnotationSource : IDisposable
	{
		CodeAnnotationSet GetAllAnnotationsForSourceFile(string filePath);
	}
}
