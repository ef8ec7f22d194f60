// Stands for the IDE's service provider, the site that the IDE hands a package: it serves the IDE
// services (the stand-ins of this folder) by their service GUIDs, and says on the console which
// services the package asks for that it does not have.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;

namespace IdeHost
{
    public class IdeServiceProvider : Microsoft.VisualStudio.OLE.Interop.IServiceProvider, IServiceProvider
    {
        readonly Dictionary<Guid, object> _Services = new Dictionary<Guid, object>();
        readonly HashSet<Guid> _Missing = new HashSet<Guid>();

        public void Add(Type serviceType, object service)
        {
            _Services[serviceType.GUID] = service;
        }

        public object GetService(Type serviceType)
        {
            object service;
            if (_Services.TryGetValue(serviceType.GUID, out service))
                return service;
            if (_Missing.Add(serviceType.GUID))
                Console.WriteLine("ide: no service " + serviceType.FullName);
            return null;
        }

        // The name of the service type with the GUID, among the IDE SDK's assemblies loaded.
        static string NameOf(Guid guid)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!assembly.GetName().Name.StartsWith("Microsoft.VisualStudio") && !assembly.GetName().Name.StartsWith("EnvDTE"))
                    continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException ex) { types = ex.Types; }
                foreach (var type in types)
                    if (type != null && type.IsDefined(typeof(GuidAttribute), false) && type.GUID == guid)
                        return type.FullName;
            }
            return guid.ToString("B");
        }

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            object service;
            ppvObject = IntPtr.Zero;
            if (!_Services.TryGetValue(guidService, out service))
            {
                if (_Missing.Add(guidService))
                    Console.WriteLine("ide: no service " + NameOf(guidService));
                return VSConstants.E_NOINTERFACE;
            }
            IntPtr unknown = Marshal.GetIUnknownForObject(service);
            try
            {
                return Marshal.QueryInterface(unknown, ref riid, out ppvObject);
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }
    }
}
