using System;
using System.Collections.Generic;
using System.ServiceModel.Discovery;

namespace TALDEZA.LanteTro
{
    /// <summary>
    /// Stands in for DiscoveryClient, whose replies cannot reach it under Mono: each FindAsync
    /// reports the replies it was made with.
    /// </summary>
    public class FakeDiscoveryClient
    {
        private readonly List<EndpointDiscoveryMetadata> _Replies;

        public FakeDiscoveryClient(IEnumerable<EndpointDiscoveryMetadata> replies)
        {
            _Replies = new List<EndpointDiscoveryMetadata>(replies);
        }

        public class FakeFindProgressChangedEventArgs : EventArgs
        {
            public EndpointDiscoveryMetadata EndpointDiscoveryMetadata { get; set; }
        }

        public event EventHandler<FakeFindProgressChangedEventArgs> FindProgressChanged;

        /// <summary>
        /// Declared for the browser to unhook. FindCompletedEventArgs has no public constructor,
        /// so it is never raised.
        /// </summary>
        public event EventHandler<FindCompletedEventArgs> FindCompleted;

        public void FindAsync(FindCriteria criteria)
        {
            foreach (var reply in _Replies)
            {
                FindProgressChanged?.Invoke(this, new FakeFindProgressChangedEventArgs { EndpointDiscoveryMetadata = reply });
            }
        }
    }
}
