using System;
using System.Net;
using Xunit;

namespace Core.Tests.Settings
{
    // The settings root of the add-in is the host context's VisualGDBSettings: saved to the
    // per-user registry key and read again by the next host context.
    [Collection("Registry")]
    public class HostHelpersSettingsTests
    {
        [Fact]
        public void SettingsSavedThroughTheHostAreReadByTheNextHost()
        {
            IHostServices original = HostHelpers.DefaultContext;
            string oldProxy = original.AppSettings.Common.Other.Proxy;
            try
            {
                original.AppSettings.Common.Other.Proxy = "http://proxy.test:3128/";
                original.AppSettings.Save();

                HostHelpers.DefaultContext = new HostHelpers.HostContext(null);
                Assert.Equal("http://proxy.test:3128/", HostHelpers.DefaultContext.AppSettings.Common.Other.Proxy);
                var proxy = Assert.IsType<WebProxy>(HostHelpers.CreateProxy());
                Assert.Equal(new Uri("http://proxy.test:3128/"), proxy.Address);
            }
            finally
            {
                HostHelpers.DefaultContext = original;
                original.AppSettings.Common.Other.Proxy = oldProxy;
                original.AppSettings.Save();
            }
        }
    }
}
