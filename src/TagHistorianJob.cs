using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using System.Threading;

namespace NationalInstruments.Skyline.TagHistorian
{
    /// <summary>
    /// Stores the Semaphore and AsyncQueryJob for an incoming query request.
    /// </summary>
    internal class TagHistorianJob
    {
        /// <summary>
        /// Gets/Sets ConcurrencySemophore object for this job.
        /// </summary>
        internal SemaphoreSlim ConcurrencySemaphore { get; set; }

        /// <summary>
        /// Gets/Sets HistoricalTagAsyncQueryJob object for this job.
        /// </summary>
        internal HistoricalTagAsyncQueryJob AsyncQueryJob { get; set; }
    }
}
