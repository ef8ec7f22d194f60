using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Core.Tests
{
	/// <summary>
	/// Stands in for an interface of outside code (editor, project engine, debugger): each call goes
	/// to a handler that gets the member name ("get_FullPath", "Invoke", ...) and the arguments (it
	/// sets out arguments in place). It can be cast to any other interface as well.
	/// </summary>
	public class FakeObject<T> : RealProxy, IRemotingTypeInfo
	{
		readonly Func<string, object[], object> _Handler;

		FakeObject(Func<string, object[], object> handler) : base(typeof(T)) { _Handler = handler; }

		public static T Create(Func<string, object[], object> handler) => (T)new FakeObject<T>(handler).GetTransparentProxy();

		public override IMessage Invoke(IMessage msg)
		{
			var call = (IMethodCallMessage)msg;
			var args = call.Args;
			try
			{
				var result = _Handler(call.MethodName, args);
				return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
			}
			catch (Exception ex)
			{
				return new ReturnMessage(ex, call);
			}
		}

		public string TypeName { get; set; } = typeof(T).FullName;

		public bool CanCastTo(Type fromType, object o) => fromType.IsInterface;
	}
}
