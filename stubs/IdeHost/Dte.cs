// Stands for the IDE's automation object (EnvDTE.DTE), which the package's add-in takes from its
// site when it starts. The automation interface is large; the object is a proxy of it that says on
// the console each member the package asks of it, none of which the host has, and fails that call.
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace IdeHost
{
    public class Dte : RealProxy
    {
        Dte() : base(typeof(EnvDTE.DTE))
        {
        }

        public static EnvDTE.DTE Create() => (EnvDTE.DTE)new Dte().GetTransparentProxy();

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            Console.WriteLine("ide: no member " + call.MethodBase.DeclaringType.FullName + "." + call.MethodName);
            return new ReturnMessage(new NotSupportedException(call.MethodName), call);
        }
    }
}
