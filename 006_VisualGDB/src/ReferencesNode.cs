/*
 * Shows the referenced kernel under a fixed path as a node with at most one child.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using VisualGDB;
using VisualGDB.Backend;
using cat = Icons.ImageIndex;
using BuildTarget = BuildRequest3;

class ReferencesNode : KernelChildNode<KernelReferences>
{
    public ReferencesNode(LinuxKernelProject a, KernelReferences b) : base(a, "Referenced Kernel", cat.Reference, cat.Reference, b)
    {
        k = new FilePath("vkrnl://references");
    }

    protected override string GetTitle(KernelReferences a) { return "References"; }

    protected override IEnumerable<BuildTarget> GetChildren(KernelReferences a)
    {
        // Yields a.a.i only when a.a and its i are both non-null; otherwise the node has no
        // children.
        if (a.a != null)
            if (a.a.i != null) yield return a.a.i;
    }
}
