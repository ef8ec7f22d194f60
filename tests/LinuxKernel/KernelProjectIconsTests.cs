using System.Drawing;
using ObraVik.VSPackage;
using Xunit;

namespace Core.Tests.LinuxKernel
{
    // The icons of the kernel projects' trees, which the kernel project service makes when it opens
    // a project: every image of the tree's icon list is read from the resource classes' art.
    public class KernelProjectIconsTests
    {
        [Fact]
        public void TheProjectServiceLoadsTheTreeIconsFromTheResourceClasses()
        {
            var icons = new KernelProjectService(new KernelProjectService.Options()).Icons;
            Assert.True(icons.IconList.Images.Count > (int)ProjectImageList.ImageIndex.KernelError);
            Assert.IsType<Bitmap>(VisualGDB.ExternalProjectSubsystems.KernelProjectIcons.vkrnl16);
        }
    }
}
