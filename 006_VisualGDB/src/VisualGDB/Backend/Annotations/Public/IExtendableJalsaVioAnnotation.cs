using GalleRio;
using System;

namespace VisualGDB.Backend.Annotations.Public
{
	/// <summary>
	/// JalsaVio annotation that carries a node type.
	/// </summary>
	public interface IExtendableJalsaVioAnnotation : IExtendableCodeAnnotation, ICodeAnnotation
	{
		CodeMapNodeType Type { get; }
	}
}
