/*
 * Captioned event source that signals changes and hands out disposable subscriptions.
 */
using System;

public interface IEventSource2
{
    string Caption
    {
        get;
    }

    event EventHandler Changed;

    IDisposable CreateSubscription(IServiceFactory factory);
}
