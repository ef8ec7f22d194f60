/*
 * Base for fixed kernel child nodes that wrap an underlying object. Each instance gets its own new
 * ConfigNodeFactory.
 */
using Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers;
using System.Xml.Serialization;

abstract class KernelChildNode<_UnderlyingType> : FileItemBase<_UnderlyingType, LinuxKernelProject, Icons.ImageIndex, ProjectNode> where _UnderlyingType : class
{
    protected KernelChildNode(LinuxKernelProject e, string b, Icons.ImageIndex d, Icons.ImageIndex a, _UnderlyingType c) : base(e, b, d, a, new ConfigNodeFactory(), c) { }
}
