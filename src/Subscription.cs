using NationalInstruments.Skyline.SkylineMessageLibrary.TagHistorianMessages;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.TagHistorian
{
    /// <summary>
    /// Stores the request and search path(s) for a subscription request since data within
    /// the request gets modified during the search/user filtering process.
    /// </summary>
    internal class Subscription
    {
        /// <summary>
        /// Gets/Sets the subscription request
        /// </summary>
        public TagHistorianAsyncSubscribeRequest Requestor { get; set; }

        /// <summary>
        /// Gets/Sets the subscription Tag searchh path(s)
        /// </summary>
        public HashSet<string> SearchPaths { get; set; }


        /// <summary>
        /// The set is stored by reference, not copied, so later changes by the caller show up in
        /// SearchPaths.
        /// </summary>
        internal Subscription(TagHistorianAsyncSubscribeRequest requestor, HashSet<string> searchPaths)
        {
            // The request is kept as given; its data may be modified afterwards during search and
            // user filtering.
            Requestor = requestor;
            SearchPaths = searchPaths;
        }
    }
}
