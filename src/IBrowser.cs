/*
 * Declares an internal contract for a browser that is started and stopped and raises events, typed
 * by QdpBrowser's argument classes, as services are added or removed.
 */
using System;

namespace TALDEZA.LanteTro
{
    internal interface IBrowser
    {
        ILogger Logger { get; set; }
        event EventHandler<QdpBrowser.ServiceAddedEventArgs> ServiceAdded;
        event EventHandler<QdpBrowser.ServiceRemovedEventArgs> ServiceRemoved;
        bool IsPeripheralDiscoverEnabled { get; set; }

        void Start();
        void Stop();
    }

}
