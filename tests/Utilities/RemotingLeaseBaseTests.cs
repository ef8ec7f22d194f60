/*
 * Checks that a type deriving from RemotingLeaseBase gets a Remoting lease of one hour for its
 * initial lifetime, for the renewal on each call and for the sponsorship timeout.
 */
using System;
using System.Runtime.Remoting.Lifetime;
using Xunit;

namespace Core.Tests.Utilities
{
	public class RemotingLeaseBaseTests
	{
		class RemoteObject : RemotingLeaseBase { }

		[Fact]
		public void RemoteObjectsStayAliveForAnHourBetweenCalls()
		{
			var lease = (ILease)new RemoteObject().InitializeLifetimeService();
			Assert.Equal(TimeSpan.FromHours(1), lease.InitialLeaseTime);
			Assert.Equal(TimeSpan.FromHours(1), lease.RenewOnCallTime);
			Assert.Equal(TimeSpan.FromHours(1), lease.SponsorshipTimeout);
		}
	}
}
