/*
 * Remoting base class whose instances' leases start at one hour, are extended to one hour on each
 * call, and wait up to one hour for sponsors.
 */
using System;

public class RemotingLeaseBase : MarshalByRefObject
{
    public override object InitializeLifetimeService()
    {
        System.Runtime.Remoting.Lifetime.ILease ll = (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();
        ll.InitialLeaseTime = TimeSpan.FromHours(1);
        ll.RenewOnCallTime = TimeSpan.FromHours(1);
        ll.SponsorshipTimeout = TimeSpan.FromHours(1);
        return ll;
    }
}
