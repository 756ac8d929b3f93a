/*
 * Runs a service that keeps a time-stamped history of tag values. Ingested tag updates are stamped
 * with an expiration taken from each tag's retention setting and gathered in a shared buffer. Full
 * or timed-out batches go to a pool of indexing threads, which write them to the historian
 * database, push them to matching async subscribers and broadcast them. A separate aging thread
 * runs every minute, or on a flush, to trim count-retained tags, remove expired values and set
 * decimation for quanta buckets. Queries, updates and deletes arrive over AMQP or HTTP and share
 * one set of helpers. Threads start only after configuration succeeds, and Dispose cancels and
 * joins them.
 */
using NationalInstruments.Internal;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagHistorianMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using NationalInstruments.Skyline.TagHistorian.DataObjects;
using NationalInstruments.Skyline.TagHistorian.HttpObjects;
using NationalInstruments.Skyline.TagIngestion;
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.TagHistorian
{
    /// <summary>
    /// The MEF export together with the ServiceName metadata is how a host that imports
    /// ManagedServiceBase finds this service and tells it apart from others.
    /// </summary>
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    // For debugging purposes, a developer can choose to run the service outside of the service monitor by running the service through the argument below.
    [ExportMetadata("Option", "-thist")]
    public class TagHistorianService : ManagedServiceBase
    {
        // This service name should match the name of the class TagHistorianService. The static declaration should be updated each time the this is updated.
        public const string Name = "TagHistorian";

        /// <summary>
        /// Sets both the number of indexing threads made in the constructor and the
        /// NumberOfWorkConsumers passed to the base builder, so changing it changes both.
        /// </summary>
        private const int NumberOfIndexingThreads = 5;
        /// <summary>
        /// Number of buffered values that makes a full batch. Once the shared buffer reaches this
        /// size it is copied to _readyBuffers straight away instead of waiting for the timeout.
        /// </summary>
        private const int BulkUpdateSize = 5000;
        /// <summary>
        /// How long an indexing thread waits for a full batch before it takes whatever sits in the
        /// partial buffer. This caps how long a slow trickle of values waits before it is written.
        /// </summary>
        private const int BulkUpdateTimeoutMilliseconds = 5000;

        /// <summary>
        /// Longest wait between aging passes. A flush request releases the aging semaphore and
        /// starts a pass sooner.
        /// </summary>
        private const int AgingIntervalMilliseconds = 60000;
        /// <summary>
        /// Limit on how many queries of one async query request run at once. Each request gets its
        /// own semaphore, so the limit is per request and not service-wide.
        /// </summary>
        private const int MaxAsyncQueries = 5;

        /// <summary>
        /// An unsubscribe request that holds this search path clears every path of the
        /// subscription, not only one.
        /// </summary>
        private const string AllSearchPaths = "***";

        /// <summary>
        /// Assigned only in TrySetConfiguration. Every handler and both thread kinds use it, so
        /// nothing here works before configuration succeeds.
        /// </summary>
        private TagHistorianDatabase _tagHistorianDatabase;
        /// <summary>
        /// Redis connection used to read tag metadata. The aging thread reads it to find tags with
        /// Count retention.
        /// </summary>
        private ConnectionMultiplexer _redis;

        private readonly TracePoint _ingestionTracePoint;
        private readonly TracePoint _indexingThreadTracePoint;
        private readonly TracePoint _agingThreadTracePoint;
        private readonly TracePoint _flushTracePoint;
        private readonly TracePoint _queryTracePoint;
        private readonly TracePoint _asyncOperationsTracePoint;

        /// <summary>
        /// Token passed to database calls made for requests and broadcasts. Dispose cancels it so
        /// work in progress can stop.
        /// </summary>
        private readonly CancellationTokenSource _requestCancellation;

        /// <summary>
        /// Cancelling this ends the indexing threads. TryTake throws OperationCanceledException,
        /// which IndexingThread catches to leave its loop.
        /// </summary>
        private readonly CancellationTokenSource _indexingThreadCancellation;
        private readonly List<Thread> _indexingThreads;
        /// <summary>
        /// Set only after every thread has started. Dispose checks it because Thread.Join on a
        /// thread that was never started throws ThreadStateException.
        /// </summary>
        private bool _threadsStarted;

        /// <summary>
        /// Starts at zero and has no real ceiling, so every flush adds one permit and each permit
        /// allows one aging pass before the 60 second timeout.
        /// </summary>
        private readonly SemaphoreSlim _agingSem;
        private readonly CancellationTokenSource _agingThreadCancellation;
        private readonly Thread _agingThread;

        /// <summary>
        /// Partial batch shared by the ingestion handler, the flush handler and the indexing
        /// threads. Every access locks on the list itself.
        /// </summary>
        private readonly List<HistoricalValueModel> _updateBuffer;
        /// <summary>
        /// Queue of finished batches. Each entry is a new list copied from _updateBuffer, so
        /// clearing the shared buffer never changes a batch already queued.
        /// </summary>
        private readonly BlockingCollection<List<HistoricalValueModel>> _readyBuffers;

        /// <summary>
        /// Active async subscriptions keyed by the subscriber's ReplyTo address. Every access locks
        /// on this dictionary because AMQP handlers and indexing threads use it at the same time.
        /// </summary>
        private readonly Dictionary<string, Subscription> _subscriptions;

        /// <summary>
        /// Serialized text of RetentionType.Count. The aging thread uses it as the nitagRetention
        /// property filter when it looks up tags in Redis.
        /// </summary>
        private readonly string _countRetentionTypeSerializedName;

        private readonly HttpRouter _httpRouter;

        private bool _disposed;

        /// <summary>
        /// Standard importing constructor to initialize the service.
        /// </summary>
        /// <param name="shutdownEvent">Shutdown event passed from the ServiceMonitor. It is recommeded to use this shutdown event for the initialization of the service's shutdown event. This may not be used in nonexecutable services.</param>
        [ImportingConstructor]
        public TagHistorianService([Import] ManualResetEvent shutdownEvent)
            : base(new ManagedServiceBuilder(Name) { NumberOfWorkConsumers = NumberOfIndexingThreads }, shutdownEvent)
        {
            // Each trace point names a category that can be logged on its own, so ingestion,
            // indexing, aging, flush, query and async logging can be switched separately.
            _ingestionTracePoint = TraceLogger.MakeTracePoint("Ingestion");
            _indexingThreadTracePoint = TraceLogger.MakeTracePoint("IndexingThread");
            _agingThreadTracePoint = TraceLogger.MakeTracePoint("AgingThread");
            _flushTracePoint = TraceLogger.MakeTracePoint("Flush");
            _queryTracePoint = TraceLogger.MakeTracePoint("Query");
            _asyncOperationsTracePoint = TraceLogger.MakeTracePoint("AsyncOperations");

            // Reads the EnumMember attribute on RetentionType.Count through reflection, so the
            // filter matches the serialized form stored with tags and not the C# enum name. The
            // result is null if Count has no such attribute.
            _countRetentionTypeSerializedName = typeof(RetentionType).GetMember(RetentionType.Count.ToString())[0].GetCustomAttributes(false).OfType<System.Runtime.Serialization.EnumMemberAttribute>().FirstOrDefault()?.Value;

            _requestCancellation = new CancellationTokenSource();

            _indexingThreadCancellation = new CancellationTokenSource();
            _indexingThreads = new List<Thread>();
            // Threads are created here but not started. StartThreads starts them only after the
            // database and Redis are configured, because both loops use those objects.
            for (int t = 0; t < NumberOfIndexingThreads; ++t)
            {
                var thread = new Thread(IndexingThread) { Name = "TagHistorianIndexing" + t };
                _indexingThreads.Add(thread);
            }

            _agingSem = new SemaphoreSlim(0, int.MaxValue);
            _agingThreadCancellation = new CancellationTokenSource();
            _agingThread = new Thread(AgingThread) { Name = "TagHistorianAging" };

            _threadsStarted = false;

            _updateBuffer = new List<HistoricalValueModel>();
            _readyBuffers = new BlockingCollection<List<HistoricalValueModel>>();

            _subscriptions = new Dictionary<string, Subscription>();

            // Each message type gets its own handler. HTTP requests go through one handler, which
            // passes them on to _httpRouter.
            RegisterWorkSubscriberCallback(typeof(HttpRequest), HandleHttpRequest);
            RegisterWorkSubscriberCallback(typeof(TagNewTagsIngestedBroadcast), HandleNewTagsIngested);
            RegisterWorkSubscriberCallback(typeof(TagInfoDeletedTagsBroadcast), HandleDeletedTags);
            RegisterWorkSubscriberCallback(typeof(TagHistorianQueryRequest), HandleAmqpQuery);
            RegisterWorkSubscriberCallback(typeof(TagHistorianUpdateValuesRequest), HandleAmqpUpdateHistoricalValues);
            RegisterWorkSubscriberCallback(typeof(TagHistorianDeleteValuesByIdRequest), HandleAmqpDeleteValuesById);
            RegisterWorkSubscriberCallback(typeof(TagHistorianDeleteValuesByRangeRequest), HandleAmqpDeleteValuesByRange);
            RegisterWorkSubscriberCallback(typeof(TagHistorianFlushValuesRequest), HandleAmqpFlushValues);
            RegisterWorkSubscriberCallback(typeof(TagHistorianAsyncQueryRequest), HandleAsyncQuery);
            RegisterWorkSubscriberCallback(typeof(TagHistorianAsyncSubscribeRequest), HandleAsyncSubscribeRequest);
            RegisterWorkSubscriberCallback(typeof(TagHistorianAsyncUnsubscribeRequest), HandleAsyncUnsubscribeRequest);

            // The {version}, {path} and {id} segments in these templates become the BoundVariables
            // and Version that the handlers read from RouteMatch.
            _httpRouter = new HttpRouter(TraceLogger, 1);
            _httpRouter.AddRoute(HttpMethod.Get, "nitaghistorian", HandleHttpRoot);
            _httpRouter.AddRoute(HttpMethod.Get, "nitaghistorian/v{version}", HandleHttpVersion);
            _httpRouter.AddRoute(HttpMethod.Post, "nitaghistorian/v{version}/tags/query-history", HandleHttpQuery);
            _httpRouter.AddRoute(HttpMethod.Post, "nitaghistorian/v{version}/tags/history/{path}/update-values", HandleHttpUpdateHistoricalValues);
            _httpRouter.AddRoute(HttpMethod.Post, "nitaghistorian/v{version}/tags/history/{path}/delete-values-by-id", HandleHttpDeleteValuesById);
            _httpRouter.AddRoute(HttpMethod.Get, "nitaghistorian/v{version}/tags/history/{path}/values/{id}", HandleHttpGetHistoricalValue);
            _httpRouter.AddRoute(HttpMethod.Patch, "nitaghistorian/v{version}/tags/history/{path}/values/{id}", HandleHttpUpdateHistoricalValue);
            _httpRouter.AddRoute(HttpMethod.Delete, "nitaghistorian/v{version}/tags/history/{path}/values/{id}", HandleHttpDeleteValueById);
            _httpRouter.AddRoute(HttpMethod.Post, "nitaghistorian/v{version}/tags/delete-values-by-range", HandleHttpDeleteValuesByRange);
            _httpRouter.AddRoute(HttpMethod.Post, "nitaghistorian/v{version}/tags/flush-values", HandleHttpFlushValues);

            Initialize();
        }

        #region Configuration
        /// <summary>
        /// Builds the database first and returns its error at once, so Redis is never contacted
        /// with a bad database setup. A Redis connection failure is logged and reported as
        /// InvalidConfiguration. Threads start only when both succeed.
        /// </summary>
        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            Error error;
            var config = ConfigurationManagerService.GetSection(sections, Name);

            // The database reports problems through the out parameter instead of throwing, so
            // error must be checked before _tagHistorianDatabase is used.
            _tagHistorianDatabase = new TagHistorianDatabase(config, TraceLogger, out error);
            if (error != null)
            {
                return error;
            }

            try
            {
                _redis = TagUtility.GetRedisConnection(config);
            }
            catch (RedisConnectionException e)
            {
                TraceLogger.Error("Unable to authenticate connection to Redis database. Please check TagHistorian.json in Config directory: " + e.Message);
                return new Error(TagErrorCodes.InvalidConfiguration);
            }

            // Starting threads last means no indexing or aging loop can run while
            // _tagHistorianDatabase or _redis is still unassigned.
            StartThreads();

            return null;
        }

        /// <summary>
        /// Starts every indexing thread and then the aging thread, and marks them started so
        /// Dispose knows to join them.
        /// </summary>
        private void StartThreads()
        {
            foreach (var thread in _indexingThreads)
            {
                thread.Start();
            }

            _agingThread.Start();

            _threadsStarted = true;
        }
        #endregion

        #region Amqp
        /// <summary>
        /// Turns each ingested tag's updates into HistoricalValueModel entries in the shared
        /// buffer. The expiration comes from the tag's retention: Time uses the tag's own
        /// expiration date, Forever uses DateTime.MaxValue, and Count uses DateTime.MinValue,
        /// because count-retained tags are trimmed by AgeCountTags in the aging thread. Tags with
        /// Unspecified retention are skipped and get no history, and unknown retention values are
        /// logged and skipped.
        /// </summary>
        private void HandleNewTagsIngested(GenericMessage generic)
        {
            var newTagsBroadcastMessage = generic.ToTagNewTagsIngestedBroadcast();
            _redis.GetDatabase();
            foreach (var ingestedTag in newTagsBroadcastMessage.Updates)
            {
                var tag = ingestedTag.Tag;
                DateTime expiration;
                switch (tag.RetentionType)
                {
                    case RetentionType.Time:
                        expiration = tag.GetExpirationDateOrDefault();
                        break;

                    case RetentionType.Forever:
                        expiration = DateTime.MaxValue.ToUniversalTime();
                        break;

                    case RetentionType.Count:
                        expiration = DateTime.MinValue.ToUniversalTime();
                        break;

                    case RetentionType.Unspecified:
                        continue;

                    default:
                        TraceLogger.Error($"Unknown retention type for tag: '{tag.Path}'.");
                        continue;
                }

                // The lock is taken for each update, so the indexing threads and flushes can reach
                // the buffer between updates of a large broadcast.
                foreach (var update in ingestedTag.Updates)
                {
                    lock (_updateBuffer)
                    {
                        TraceLogger.Log(_ingestionTracePoint, $"Processing tag value update for {tag.Path}." +
                            $" Retention = {tag.RetentionType}," +
                            $" Type = {update.Value.Type}," +
                            $" Value = {update.Value.Value}," +
                            $" Timestamp = {update.Timestamp}," +
                            $" Expiration = {expiration}");

                        _updateBuffer.Add(new HistoricalValueModel(tag.Path, update.Value.Type, update.Value.Value, update.Timestamp, null, expiration));
                        // Example: 12,000 updates in a row queue two batches of 5,000 and leave
                        // 2,000 in the buffer. Those 2,000 wait for the indexing timeout or a
                        // flush.
                        if (_updateBuffer.Count >= BulkUpdateSize)
                        {
                            _readyBuffers.Add(new List<HistoricalValueModel>(_updateBuffer));
                            _updateBuffer.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes all stored history for each deleted tag path. A failure for one path is logged
        /// and does not stop the remaining paths.
        /// </summary>
        private void HandleDeletedTags(GenericMessage generic)
        {
            var message = generic.ToTagInfoDeletedTagsBroadcast();
            foreach (string path in message.Tags)
            {
                var error = _tagHistorianDatabase.DeleteAllValuesForPath(path, _requestCancellation.Token);
                if (error != null)
                {
                    TraceLogger.Error($"Error while deleting historical values for tag '{path}': {error}");
                }
            }
        }

        /// <summary>
        /// Loop run by each indexing thread. It takes one batch, either a full batch from
        /// _readyBuffers or, after a timeout, the partial buffer. It writes the batch one path at a
        /// time, sends each path's values to subscribers whose glob search paths match it, and then
        /// broadcasts the whole batch. Several threads run this loop, so different batches can be
        /// written at the same time.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Seems like a false positive; the warning is generated because GroupBy creates an enumerable that is used in a foreach loop.")]
        private void IndexingThread()
        {
            try
            {
                while (!_indexingThreadCancellation.IsCancellationRequested)
                {
                    // Waits up to BulkUpdateTimeoutMilliseconds for a full batch. On a timeout the
                    // partial buffer is taken instead, so values that never reach BulkUpdateSize
                    // are still written within about five seconds.
                    if (!_readyBuffers.TryTake(out var values, BulkUpdateTimeoutMilliseconds, _indexingThreadCancellation.Token))
                    {
                        // A timeout and a cancellation can arrive together. This check leaves at
                        // once instead of draining the partial buffer into a database call that is
                        // being cancelled.
                        if (_indexingThreadCancellation.IsCancellationRequested)
                        {
                            return;
                        }

                        lock (_updateBuffer)
                        {
                            if (_updateBuffer.Count > 0)
                            {
                                TraceLogger.Log(_indexingThreadTracePoint, "Indexing partial buffer.");
                                values = new List<HistoricalValueModel>(_updateBuffer);
                                _updateBuffer.Clear();
                            }
                        }
                    }

                    // values is null when TryTake timed out and the partial buffer was empty, so
                    // this check skips an empty pass.
                    if (values != null && values.Any())
                    {
                        TraceLogger.Log(_indexingThreadTracePoint, $"Indexing buffer contains {values.Count} values.");

                        // Grouping by path lets each path's values be inserted as one queue and
                        // sent only to the subscribers of that path.
                        foreach (var valuesByPath in values.GroupBy(v => v.Path))
                        {
                            var queue = new Queue<HistoricalValueModel>(valuesByPath);
                            // The loop ends only when the queue is empty, so progress depends on
                            // Insert taking values off the queue. It exits early only when Insert
                            // reports no error while cancellation has been requested.
                            while (queue.Any())
                            {
                                if (_tagHistorianDatabase.Insert(queue, _indexingThreadCancellation.Token) == null && _indexingThreadCancellation.IsCancellationRequested)
                                {
                                    return;
                                }
                            }

                            var subscriptionRequests = new List<TagHistorianAsyncSubscribeRequest>();
                            // The matching requestors are copied while the lock is held and
                            // published after it is released, so slow publishing never blocks
                            // subscribe or unsubscribe handlers. Null search paths are skipped
                            // before the glob match.
                            lock (_subscriptions)
                            {
                                subscriptionRequests.AddRange(_subscriptions
                                    .Where(s => s.Value.SearchPaths.Any(searchPath => searchPath != null && Regex.IsMatch(valuesByPath.Key, RegexUtility.GetGlobRegex(searchPath))))
                                    .Select(subscription => subscription.Value.Requestor));
                            }

                            foreach (var subscriptionRequest in subscriptionRequests)
                            {
                                TraceLogger.Log(_asyncOperationsTracePoint, $"Publishing subscription values for path '{valuesByPath.Key}'");
                                // Each matching subscriber gets a routed message holding only this
                                // path's values, addressed by the subscribe request it first sent.
                                PublishRoutedMessage(new TagHistorianAsyncValuesProcessedRoutedMessage(subscriptionRequest, new List<HistoricalValue>(valuesByPath.Select(x => x.ToHistoricalValue()))), true);
                            }
                        }

                        // One broadcast covers the whole batch across all paths and is sent after
                        // every path has been written.
                        PublishBroadcast(new TagHistorianValuesProcessedBroadcast(new List<HistoricalValue>(values.Select(x => x.ToHistoricalValue()))));
                    }

                    // Thread.Yield returns false when no other thread is ready to run, and the 1
                    // ms sleep then gives up the time slice anyway between passes.
                    if (!Thread.Yield())
                    {
                        Thread.Sleep(1);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Runs one aging pass per wake-up. A wake-up happens after 60 seconds or when a flush
        /// releases the semaphore, and a timeout still runs a pass. Each pass trims count-retained
        /// tags page by page, deletes expired values and then sets decimation for quanta buckets.
        /// Errors from each step are logged and do not stop the later steps or the next pass.
        /// </summary>
        private void AgingThread()
        {
            while (!_agingThreadCancellation.IsCancellationRequested)
            {
                try
                {
                    // Wait throws when the aging token is cancelled, and the catch ends the
                    // thread. That is how Dispose stops a thread that is sleeping here.
                    _agingSem.Wait(AgingIntervalMilliseconds, _agingThreadCancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                var readDb = _redis.GetDatabase();
                var tags = new List<string> { "*" };
                // Paging restarts from zero on every pass because skip is declared inside the
                // outer loop.
                int skip = 0;
                int take = 1000;

                while (!_agingThreadCancellation.IsCancellationRequested)
                {
                    TraceLogger.Log(_agingThreadTracePoint, "Aging historical values.");

                    int count;
                    var properties = new Dictionary<string, string> { ["nitagRetention"] = _countRetentionTypeSerializedName };
                    // Asks Redis for tags of any path whose nitagRetention property equals the
                    // serialized Count name, one page of take tags at a time.
                    var ageCountTags = TagUtility.QueryTags(readDb, out count, tags, properties, null, skip, take, false).ToList();

                    TraceLogger.Log(_agingThreadTracePoint, $"Found {ageCountTags.Count} tags with Count retention.");

                    foreach (var tag in ageCountTags)
                    {
                        // The tag's maximum history count is passed to AgeCountTags, which keeps
                        // only that many values for the path.
                        uint maxHistoryCount = tag.GetMaxHistoryCountOrDefault();

                        TraceLogger.Log(_agingThreadTracePoint, $"Aging tag {tag.Path} to retain only {maxHistoryCount} historical values.");

                        var error = _tagHistorianDatabase.AgeCountTags(tag.Path, (int)maxHistoryCount, _agingThreadCancellation.Token);
                        if (error != null)
                        {
                            TraceLogger.Error(error);
                        }
                    }

                    // A short page means the last page was reached. Example: 2,500 Count tags give
                    // pages of 1,000, 1,000 and 500, and the 500 page ends the loop. An exact
                    // multiple of 1,000 costs one more query that returns an empty page.
                    if (ageCountTags.Count < take)
                    {
                        break;
                    }

                    skip += take;
                }

                // Values stamped with a Time expiration at ingestion are removed here once their
                // expiration has passed.
                TraceLogger.Log(_agingThreadTracePoint, "Aging expired values.");
                var expiredError = _tagHistorianDatabase.DeleteExpiredValues(_agingThreadCancellation.Token);
                if (expiredError != null)
                {
                    TraceLogger.Error(expiredError);
                }

                TraceLogger.Log(_agingThreadTracePoint, "Setting decimated value for quanta buckets.");

                var quantaError = _tagHistorianDatabase.SetDecimationForQuanta(_agingThreadCancellation.Token);
                if (quantaError != null)
                {
                    TraceLogger.Error(quantaError);
                }
            }
        }

        /// <summary>
        /// Every HTTP request arrives as one message type. The router picks the handler by method
        /// and path template, and its result is published as the reply.
        /// </summary>
        private void HandleHttpRequest(GenericMessage generic)
        {
            PublishResponse(_httpRouter.ExecuteRoute(generic.ToHttpRequest()));
        }
        #endregion

        #region Http
        /// <summary>
        /// Reports the assembly file version and, under the v1 key, the operations available to the
        /// caller's privileges.
        /// </summary>
        private HttpResponse HandleHttpRoot(HttpRequest request, RouteMatch routeMatch)
        {
            var response = new RootEndpointResponse()
            {
                Version = NIAssemblyInfo.FileVersion,
                VersionDictionary = new Dictionary<string, object>()
                {
                    ["v1"] = new V1Operations(HttpUtility.GetRequestPrivileges(request))
                }
            };

            return HttpUtility.CreateHttpResponse(request, response);
        }

        private HttpResponse HandleHttpVersion(HttpRequest request, RouteMatch routeMatch)
        {
            // Only version 1 exists, so any other version in the URI gets 404.
            if (routeMatch.Version != 1)
            {
                return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NotFound);
            }

            return HttpUtility.CreateHttpResponse(request, new V1Operations(HttpUtility.GetRequestPrivileges(request)));
        }

        /// <summary>
        /// Looks up a single value by id through the same helper used for lists of ids. A lookup
        /// without error returns 200 with the list it produced, keyed by the path from the URI. An
        /// error returns 400.
        /// </summary>
        private HttpResponse HandleHttpGetHistoricalValue(HttpRequest request, RouteMatch routeMatch)
        {
            var path = routeMatch.UriTemplateMatch.BoundVariables["path"];
            var id = routeMatch.UriTemplateMatch.BoundVariables["id"];

            var error = GetHistoricalValuesById(path, new[] { id }, out var values, out var totalCount);

            var valueDict = new Dictionary<string, List<HistoricalValue>>() { { path, values } };

            var httpTagHistorianValues = new TagHistorianValues()
            {
                Values = valueDict,
                TotalCount = totalCount,
                Errors = null,
                Failed = null
            };

            if (error == null)
            {
                return HttpUtility.CreateHttpResponse(request, new TagHistorianQueryResponseBody
                {
                    TagHistorianValues = httpTagHistorianValues
                });
            }

            return HttpUtility.CreateHttpResponse(request, error, HttpStatusCode.BadRequest);
        }

        /// <summary>
        /// The out values are set to an empty list and zero before the database call, so a caller
        /// that ignores the error still sees defined values. On success totalCount is the number of
        /// values returned, not a count held by the database.
        /// </summary>
        private Error GetHistoricalValuesById(string path, IEnumerable<string> ids, out List<HistoricalValue> values, out int totalCount)
        {
            values = new List<HistoricalValue>();
            totalCount = 0;

            var error = _tagHistorianDatabase.GetHistoricalValues(path, ids, out var tagHistoricalValues, _requestCancellation.Token);
            if (error != null)
            {
                return error;
            }

            values = tagHistoricalValues.Select(v => v.ToHistoricalValue()).ToList();
            totalCount = values.Count;

            return null;
        }

        /// <summary>
        /// Updates one value given by path and id in the URI. An empty body, malformed JSON or a
        /// missing Value gives 400 with MalformedJsonRequestBody. When the body's id differs from
        /// the URI id, the URI id replaces it and a message is logged. A failed update returns 400
        /// with the failed entries and the error.
        /// </summary>
        private HttpResponse HandleHttpUpdateHistoricalValue(HttpRequest request, RouteMatch routeMatch)
        {
            var path = routeMatch.UriTemplateMatch.BoundVariables["path"];
            var id = routeMatch.UriTemplateMatch.BoundVariables["id"];

            var bodyString = Encoding.UTF8.GetString(request.Body);

            if (string.IsNullOrEmpty(bodyString))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody), HttpStatusCode.BadRequest);
            }

            HttpUpdateValueRequestBody update;
            try
            {
                update = bodyString.DeserializeObject<HttpUpdateValueRequestBody>();
            }
            catch (Newtonsoft.Json.JsonException e)
            {
                TraceLogger.Error("Failed to deserialize request: " + e.Message);
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody), HttpStatusCode.BadRequest);
            }

            if (update?.Value == null)
            {
                TraceLogger.Error("Must supply a value in the request body.");
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody), HttpStatusCode.BadRequest);
            }

            if (update == null || update.Value?.Id == null || !update.Value.Id.Equals(id))
            {
                TraceLogger.Error("Id " + update.Value.Id + " in request body did not match resource URI id " + id + ".  Using the value in the URI.");
                update.Value.Id = id;
            }

            // The single value is wrapped in a one-element list so the same bulk update path as
            // the multi-value endpoint can be reused.
            var httpHistoricalValueUpdateModels = new List<HistoricalValueUpdateModel> { new HistoricalValueUpdateModel(update.Value) };

            var error = UpdateHistoricalValues(path, httpHistoricalValueUpdateModels, out var failed);

            if (error == null)
            {
                return HttpUtility.CreateHttpResponse(request);
            }

            return HttpUtility.CreateHttpResponse(request, new HttpUpdateValuesResponseBody(failed.Select(f => f.ToHttpHistoricalValueUpdate()).ToList(), error), HttpStatusCode.BadRequest);
        }

        /// <summary>
        /// Bulk form of the update endpoint for one path. The body is checked and parsed the same
        /// way, each value becomes a HistoricalValueUpdateModel, and a failure returns 400 listing
        /// the updates that failed.
        /// </summary>
        private HttpResponse HandleHttpUpdateHistoricalValues(HttpRequest request, RouteMatch routeMatch)
        {
            var path = routeMatch.UriTemplateMatch.BoundVariables["path"];

            var bodyString = Encoding.UTF8.GetString(request.Body);

            if (string.IsNullOrEmpty(bodyString))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody), HttpStatusCode.BadRequest);
            }

            HttpUpdateValuesRequestBody update;
            try
            {
                update = bodyString.DeserializeObject<HttpUpdateValuesRequestBody>();
            }
            catch (Newtonsoft.Json.JsonException e)
            {
                TraceLogger.Error("Failed to deserialize request: " + e.Message);
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody), HttpStatusCode.BadRequest);
            }

            var httpHistoricalValueUpdateModels = update.Values.Select(v => new HistoricalValueUpdateModel(v)).ToList();

            var error = UpdateHistoricalValues(path, httpHistoricalValueUpdateModels, out var failed);

            if (error == null)
            {
                return HttpUtility.CreateHttpResponse(request);
            }

            return HttpUtility.CreateHttpResponse(request, new HttpUpdateValuesResponseBody(failed.Select(f => f.ToHttpHistoricalValueUpdate()).ToList(), error), HttpStatusCode.BadRequest);
        }
        /// <summary>
        /// AMQP form of a bulk update. Any failure is answered with a generic DatabaseError, so the
        /// detailed error entry and the list of failed updates are not sent back over this route.
        /// </summary>
        private void HandleAmqpUpdateHistoricalValues(GenericMessage generic)
        {
            var request = generic.ToTagHistorianUpdateValuesRequest();
            var historicalValueUpdateModels = request.Values.Select(v => new HistoricalValueUpdateModel(v)).ToList();
            var error = UpdateHistoricalValues(request.Path, historicalValueUpdateModels, out var failed);
            if (error != null)
            {
                PublishResponse(new TagHistorianUpdateValuesResponse(generic, new Error(TagHistorianErrorCodes.DatabaseError)));
            }
            else
            {
                PublishResponse(new TagHistorianUpdateValuesResponse(generic, error));
            }
        }

        /// <summary>
        /// Thin wrapper that adds the request cancellation token, so HTTP and AMQP updates reach
        /// the database the same way.
        /// </summary>
        private ErrorEntry UpdateHistoricalValues(string path, IEnumerable<HistoricalValueUpdateModel> historicalValueUpdateModels, out List<HistoricalValueUpdateModel> failed)
        {
            return _tagHistorianDatabase.UpdateValues(path, historicalValueUpdateModels, _requestCancellation.Token, out failed);
        }

        /// <summary>
        /// Query endpoint. Missing fields default to skip 0, take 1000, no decimation, ascending
        /// order and the widest UTC range. The HTTP sort enum is mapped to the message library enum
        /// because the two types differ. A CSV request that fails falls back to the JSON body with
        /// errors. A successful one returns every path's values flattened into one text/csv body.
        /// </summary>
        private HttpResponse HandleHttpQuery(HttpRequest request, RouteMatch routeMatch)
        {
            var bodyString = Encoding.UTF8.GetString(request.Body);
            if (string.IsNullOrEmpty(bodyString))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody), HttpStatusCode.BadRequest);
            }

            HttpQueryRequestBody query;
            try
            {
                query = bodyString.DeserializeObject<HttpQueryRequestBody>();
            }
            catch (Newtonsoft.Json.JsonException e)
            {
                TraceLogger.Error("Failed to deserialize request: " + e.Message);
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody), HttpStatusCode.BadRequest);
            }

            var paths = query.Paths == null ? new List<string>() : query.Paths.ToList();
            var sortOrder = (query.SortOrder ?? HttpObjects.SortOrder.Ascending) == HttpObjects.SortOrder.Descending ? SkylineMessageLibrary.TagMessageObjects.SortOrder.Descending : SkylineMessageLibrary.TagMessageObjects.SortOrder.Ascending;
            var error = HandleQuery(paths, query.Skip ?? 0, query.Take ?? 1000, query.Decimation ?? 0, query.StartTime ?? DateTime.MinValue.ToUniversalTime(), query.EndTime ?? DateTime.MaxValue.ToUniversalTime(), sortOrder, out var values, out var totalCount, out var failed);
            var httpHistoricalValues = ToHttpHistoricalValues(values);
            if (query.ResponseFormat == ResponseFormat.Csv)
            {
                if (error != null)
                {
                    return HttpUtility.CreateHttpResponse(request, new HttpQueryResponseBody(httpHistoricalValues, totalCount, error, failed));
                }

                var csvResponse = HttpUtility.CreateHttpResponse(request, HttpStatusCode.OK);
                csvResponse.HttpContentType = "text/csv";
                var historicalValues = values.Values.SelectMany(x => x).ToList();
                csvResponse.Body = new HistoricalValuesCsvBuilder().CreateCsv(historicalValues);
                return csvResponse;
            }

            // JSON replies carry the values of paths that succeeded together with the error and
            // failed paths, so a partial failure still returns the data that was found.
            return HttpUtility.CreateHttpResponse(request, new HttpQueryResponseBody(httpHistoricalValues, totalCount, error, failed));
        }

        /// <summary>
        /// Converts each path's models to HTTP values and keeps every key. A path whose list is
        /// null, as can happen after a failed query, maps to an empty list instead of being
        /// dropped.
        /// </summary>
        private Dictionary<string, List<HttpHistoricalValue>> ToHttpHistoricalValues(Dictionary<string, List<HistoricalValueModel>> valuesByPaths)
        {
            var httpHistoricalValues = new Dictionary<string, List<HttpHistoricalValue>>();
            foreach (var path in valuesByPaths)
            {
                var pathKey = path.Key;
                var httpValues = new List<HttpHistoricalValue>();

                var values = path.Value;
                if (values != null)
                {
                    httpValues = values.Select(x => x.ToHttpHistoricalValue()).ToList();
                }

                httpHistoricalValues[pathKey] = httpValues;
            }

            return httpHistoricalValues;
        }

        /// <summary>
        /// AMQP form of the multi-path query. Values, total count, aggregated error and failed
        /// paths all go back in one TagHistorianQueryResponse, so partial results are kept.
        /// </summary>
        private void HandleAmqpQuery(GenericMessage generic)
        {
            TraceLogger.Log(_queryTracePoint, "Executing AMQP Query Tag Values.");
            var request = generic.ToTagHistorianQueryRequest();

            var error = HandleQuery(request.Paths, request.Skip, request.Take, request.Decimation, request.StartTime, request.EndTime, request.SortOrder, out var values, out var totalCount, out var failed);
            var responsePaths = ToHistoricalValues(values);

            var tagHistorianValues = new TagHistorianValues
            {
                Values = responsePaths,
                TotalCount = totalCount,
                Errors = error,
                Failed = failed
            };

            PublishResponse(new TagHistorianQueryResponse(generic, tagHistorianValues));
        }

        /// <summary>
        /// Same conversion as ToHttpHistoricalValues but to message-library HistoricalValue
        /// objects, also turning null lists into empty ones.
        /// </summary>
        private Dictionary<string, List<HistoricalValue>> ToHistoricalValues(Dictionary<string, List<HistoricalValueModel>> valuesByPaths)
        {
            var historicalValues = new Dictionary<string, List<HistoricalValue>>();
            foreach (var path in valuesByPaths)
            {
                var pathKey = path.Key;
                var values = new List<HistoricalValue>();

                var historicalValueModels = path.Value;
                if (historicalValueModels != null)
                {
                    values = historicalValueModels.Select(x => x.ToHistoricalValue()).ToList();
                }

                historicalValues[pathKey] = values;
            }

            return historicalValues;
        }

        /// <summary>
        /// Runs the single-path query for each distinct path and merges the results. Distinct stops
        /// a repeated path from being queried twice and from making values.Add throw on a duplicate
        /// key. Example: paths a, b, a, c with b failing query a, b and c; failed is [b]; the error
        /// holds one inner entry; totalCount is the sum over all three. A null path list gives an
        /// empty result with no error.
        /// </summary>
        private ErrorEntry HandleQuery(List<string> paths, int skip, int take, int decimation, DateTime startTime, DateTime endTime, SkylineMessageLibrary.TagMessageObjects.SortOrder sortOrder, out Dictionary<string, List<HistoricalValueModel>> values, out int totalCount, out List<string> failed)
        {
            totalCount = 0;
            values = new Dictionary<string, List<HistoricalValueModel>>();
            failed = null;

            ErrorEntry error = null;
            foreach (var path in (paths ?? new List<string>()).Distinct())
            {
                var singleQueryError = HandleQuery(path, skip, take, decimation, startTime, endTime, sortOrder, out var singlePathValues,
                    out var singlePathTotalCount);
                if (singleQueryError != null)
                {
                    // failed stays null when every path succeeds, so callers can tell a clean run
                    // from an empty list of failures.
                    if (failed == null)
                    {
                        failed = new List<string>();
                    }

                    failed.Add(path);
                    error = AddErrorToInnerErrors(error, singleQueryError);
                }

                totalCount += singlePathTotalCount;
                values.Add(path, singlePathValues);
            }

            return error;
        }

        /// <summary>
        /// With decimation zero the database does a paged query that honours skip and take and
        /// reports its own total count. With any other value DecimatedQuery ignores skip and take,
        /// and the total count is simply the number of values returned. The elapsed wall-clock time
        /// is logged for both.
        /// </summary>
        private Error HandleQuery(string path, int skip, int take, int decimation, DateTime startTime,
            DateTime endTime, SkylineMessageLibrary.TagMessageObjects.SortOrder sortOrder, out List<HistoricalValueModel> values, out int totalCount)
        {
            TraceLogger.Log(_queryTracePoint, "Handling Query Tag Values.");

            values = null;
            totalCount = 0;

            Error error;
            var start = DateTime.UtcNow;
            if (decimation == 0)
            {
                error = _tagHistorianDatabase.Query(path, skip, take, startTime, endTime, sortOrder,
                    out values, out totalCount, _requestCancellation.Token);
            }
            else
            {
                error = _tagHistorianDatabase.DecimatedQuery(path, decimation, startTime, endTime, sortOrder, out values,
                    _requestCancellation.Token);
                totalCount = values.Count;
            }
            var duration = DateTime.UtcNow - start;

            TraceLogger.Log(_queryTracePoint, $"Query took {duration.TotalMilliseconds} ms.");

            return error;
        }

        /// <summary>
        /// Replies at once with one job per query, each with a new GUID as its RequestId, before
        /// any query runs. Each job's results are then sent as a routed data message tagged with
        /// that RequestId, with HasError set if its query failed. A final completion message lists
        /// every job and its flags. The semaphore is shared by the jobs of this request only.
        /// </summary>
        private void HandleAsyncQuery(GenericMessage generic)
        {
            var request = generic.ToTagHistorianAsyncQueryRequest();

            TraceLogger.Log(_asyncOperationsTracePoint, "Handling async query request.");

            var concurrencySemaphore = new SemaphoreSlim(MaxAsyncQueries);
            var jobs = request.Queries.Select(query =>
                new TagHistorianJob
                {
                    AsyncQueryJob = new HistoricalTagAsyncQueryJob
                    {
                        RequestId = Guid.NewGuid().ToString(),
                        Query = query
                    },
                    ConcurrencySemaphore = concurrencySemaphore
                }).ToList();

            PublishResponse(new TagHistorianAsyncQueryResponse(generic, jobs.Select(t => t.AsyncQueryJob).ToList()));

            var tasks = new List<Task>();

            foreach (var job in jobs)
            {
                tasks.Add(Task.Run(() =>
                {
                    job.ConcurrencySemaphore.Wait();
                    try
                    {
                        var error = HandleQuery(job.AsyncQueryJob.Query.Paths, job.AsyncQueryJob.Query.Skip,
                            job.AsyncQueryJob.Query.Take, job.AsyncQueryJob.Query.Decimation,
                            job.AsyncQueryJob.Query.StartTime, job.AsyncQueryJob.Query.EndTime,
                            job.AsyncQueryJob.Query.SortOrder, out var values, out var totalCount, out var failed);

                        if (error != null)
                        {
                            job.AsyncQueryJob.HasError = true;
                        }

                        var responseQuery = ToHistoricalValues(values);
                        var tagHistorianValues = new TagHistorianAsyncValues
                        {
                            RequestId = job.AsyncQueryJob.RequestId,
                            Values = responseQuery,
                            TotalCount = totalCount,
                            Errors = error,
                            Failed = failed
                        };

                        PublishRoutedMessage(new TagHistorianAsyncQueryDataRoutedMessage(request, tagHistorianValues),
                            true);
                    }
                    finally
                    {
                        // Releasing in finally keeps a failing query from holding a permit and
                        // starving the jobs that wait on the semaphore.
                        concurrencySemaphore.Release();
                    }
                }));

                foreach (var task in tasks)
                {
                    task.Wait();
                }
            }

            // Send async query complete message
            PublishRoutedMessage(new TagHistorianAsyncQueryCompleteRoutedMessage(request, jobs.Select(t => t.AsyncQueryJob).ToList()), true);
        }

        /// <summary>
        /// Subscriptions are keyed by ReplyTo. A repeat request from the same address adds its
        /// search paths to the existing set, where duplicates are ignored, and keeps the original
        /// request as the Requestor used to route later values. A new address gets a new
        /// subscription. A response is always published.
        /// </summary>
        private void HandleAsyncSubscribeRequest(GenericMessage generic)
        {
            var subscribeRequest = generic.ToTagHistorianAsyncSubscribeRequest();

            TraceLogger.Log(_asyncOperationsTracePoint, "Handling async subscribe request.");

            lock (_subscriptions)
            {
                if (_subscriptions.TryGetValue(subscribeRequest.ReplyTo, out var subscription))
                {
                    TraceLogger.Log(_asyncOperationsTracePoint, "Found existing subscription: " + subscription.Requestor.ReplyTo + ".  Adding search paths: " + string.Join(", ", subscribeRequest.SearchPaths) + ".");
                    subscription.SearchPaths.UnionWith(subscribeRequest.SearchPaths);
                }
                else
                {
                    TraceLogger.Log(_asyncOperationsTracePoint, "Creating new subscription: " + subscribeRequest.ReplyTo + ".  Adding search paths: " + string.Join(", ", subscribeRequest.SearchPaths) + ".");
                    _subscriptions.Add(subscribeRequest.ReplyTo, new Subscription(subscribeRequest, new HashSet<string>(subscribeRequest.SearchPaths)));
                }
            }

            PublishResponse(new TagHistorianAsyncSubscribeResponse(subscribeRequest));
        }

        /// <summary>
        /// Removes the listed search paths from the caller's subscription. The AllSearchPaths token
        /// clears every path and stops reading the rest of the list. A subscription left with no
        /// paths is removed, so indexing threads stop matching against it.
        /// </summary>
        private void HandleAsyncUnsubscribeRequest(GenericMessage generic)
        {
            var unsubscribeRequest = generic.ToTagHistorianAsyncUnsubscribeRequest();

            TraceLogger.Log(_asyncOperationsTracePoint, "Handling async unsubscribe request.");

            lock (_subscriptions)
            {
                if (!_subscriptions.TryGetValue(unsubscribeRequest.ReplyTo, out var subscription))
                {
                    return;
                }

                TraceLogger.Log(_asyncOperationsTracePoint, "Found existing subscription: " + subscription.Requestor.ReplyTo);
                foreach (var searchPath in unsubscribeRequest.SearchPaths)
                {
                    if (searchPath.Equals(AllSearchPaths))
                    {
                        TraceLogger.Log(_asyncOperationsTracePoint, "Unsubscribing from all paths.");
                        subscription.SearchPaths.Clear();
                        break;
                    }
                    else
                    {
                        TraceLogger.Log(_asyncOperationsTracePoint, "Unsubscribing from path '" + searchPath + "'.");
                        subscription.SearchPaths.Remove(searchPath);
                    }
                }

                if (!subscription.SearchPaths.Any())
                {
                    _subscriptions.Remove(unsubscribeRequest.ReplyTo);
                }
            }

            PublishResponse(new TagHistorianAsyncUnsubscribeResponse(unsubscribeRequest));
        }

        /// <summary>
        /// Deletes one value given by path and id in the URI, through the same helper as the bulk
        /// delete. Success returns the default response and failure returns 400 with the error.
        /// </summary>
        private HttpResponse HandleHttpDeleteValueById(HttpRequest request, RouteMatch routeMatch)
        {
            var path = routeMatch.UriTemplateMatch.BoundVariables["path"];
            var id = routeMatch.UriTemplateMatch.BoundVariables["id"];

            var error = HandleDeleteValuesById(path, new[] { id });
            if (error == null)
            {
                return HttpUtility.CreateHttpResponse(request);
            }

            return HttpUtility.CreateHttpResponse(request, error, HttpStatusCode.BadRequest);
        }
        /// <summary>
        /// The body bytes are read as a TagHistorianDeleteValuesByIdRequest to get the ids. The
        /// path always comes from the URI, not from the body.
        /// </summary>
        private HttpResponse HandleHttpDeleteValuesById(HttpRequest request, RouteMatch routeMatch)
        {
            var deleteValues = new TagHistorianDeleteValuesByIdRequest(request.Header, request.BodyBytes);
            deleteValues.Header.MessageName = "TagHistorianDeleteValuesByIdRequest";
            var path = routeMatch.UriTemplateMatch.BoundVariables["path"];
            var error = HandleDeleteValuesById(path, deleteValues.Ids);

            if (error == null)
            {
                return HttpUtility.CreateHttpResponse(request);
            }

            return HttpUtility.CreateHttpResponse(request, error, HttpStatusCode.BadRequest);
        }

        /// <summary>
        /// AMQP form of delete by id. The path and ids both come from the message, and the error,
        /// if any, is returned in the response.
        /// </summary>
        private void HandleAmqpDeleteValuesById(GenericMessage generic)
        {
            var deleteValues = generic.ToTagHistorianDeleteValuesByIdRequest();
            var error = HandleDeleteValuesById(deleteValues.Path, deleteValues.Ids);
            if (error != null)
            {
                PublishResponse(new TagHistorianDeleteValuesByIdResponse(generic, error));
                return;
            }
            PublishResponse(new TagHistorianDeleteValuesByIdResponse(generic));
        }
        /// <summary>
        /// Shared by the HTTP and AMQP delete-by-id routes so both use the request cancellation
        /// token.
        /// </summary>
        private Error HandleDeleteValuesById(string path, IEnumerable<string> ids)
        {
            return _tagHistorianDatabase.DeleteHistoricalValues(path, ids, _requestCancellation.Token);
        }

        /// <summary>
        /// The body bytes are read as a TagHistorianDeleteValuesByRangeRequest, and each range
        /// names its own path and time window.
        /// </summary>
        private HttpResponse HandleHttpDeleteValuesByRange(HttpRequest request, RouteMatch routeMatch)
        {
            var deleteValues = new TagHistorianDeleteValuesByRangeRequest(request.Header, request.BodyBytes);
            deleteValues.Header.MessageName = "TagHistorianDeleteValuesByRangeRequest";
            var error = HandleDeleteValuesByRange(deleteValues.Ranges);

            if (error == null)
            {
                return HttpUtility.CreateHttpResponse(request);
            }

            return HttpUtility.CreateHttpResponse(request, error, HttpStatusCode.BadRequest);
        }

        private void HandleAmqpDeleteValuesByRange(GenericMessage generic)
        {
            var deleteValues = generic.ToTagHistorianDeleteValuesByRangeRequest();
            var error = HandleDeleteValuesByRange(deleteValues.Ranges);
            if (error != null)
            {
                PublishResponse(new TagHistorianDeleteValuesByRangeResponse(generic, error));
                return;
            }
            PublishResponse(new TagHistorianDeleteValuesByRangeResponse(generic));
        }

        /// <summary>
        /// Ranges are deleted in order and the first error is returned at once. Example: with
        /// ranges A, B and C where B fails, A stays deleted and C is never tried.
        /// </summary>
        private Error HandleDeleteValuesByRange(IEnumerable<HistoricalTagQueryRange> ranges)
        {
            foreach (var range in ranges)
            {
                var error = _tagHistorianDatabase.DeleteHistoricalValues(range.Path, range.StartTime, range.EndTime, _requestCancellation.Token);
                if (error != null)
                {
                    return error;
                }
            }

            return null;
        }

        /// <summary>
        /// Both flush routes only queue the pending values and wake the aging thread. They return
        /// before anything is written, so values may not be queryable yet when the reply arrives.
        /// </summary>
        private HttpResponse HandleHttpFlushValues(HttpRequest request, RouteMatch routeMatch)
        {
            HandleFlushValues();
            return HttpUtility.CreateHttpResponse(request);
        }
        private void HandleAmqpFlushValues(GenericMessage generic)
        {
            HandleFlushValues();
            PublishResponse(new TagHistorianFlushValuesResponse(generic));
        }

        /// <summary>
        /// Moves the partial buffer into _readyBuffers so an indexing thread takes it without
        /// waiting for the 5 second timeout, then releases the aging semaphore once to start an
        /// extra aging pass.
        /// </summary>
        private void HandleFlushValues()
        {
            TraceLogger.Log(_flushTracePoint, "Flushing indexing buffer.");

            lock (_updateBuffer)
            {
                if (_updateBuffer.Any())
                {
                    _readyBuffers.Add(new List<HistoricalValueModel>(_updateBuffer));
                    _updateBuffer.Clear();
                }
            }

            TraceLogger.Log(_flushTracePoint, "Triggering the aging thread to execute.");
            _agingSem.Release();
        }

        /// <summary>
        /// The first failure creates a DatabaseError wrapper and every call adds the given error as
        /// an inner entry. The error's Info becomes the entry's Message, and null Args become an
        /// empty list.
        /// </summary>
        private ErrorEntry AddErrorToInnerErrors(ErrorEntry errorEntry, Error error)
        {
            errorEntry = errorEntry ?? new ErrorEntry
            {
                Name = TagHistorianErrorCodes.DatabaseError.Name,
                Message = TagHistorianErrorCodes.DatabaseError.Message,
                InnerErrors = new List<ErrorEntry>(),
                Args = new List<string>()
            };

            errorEntry.InnerErrors.Add(new ErrorEntry
            {
                Name = error.Name,
                Message = error.Info,
                InnerErrors = new List<ErrorEntry>(),
                Args = error.Args ?? new List<string>()
            });

            return errorEntry;
        }
        #endregion

        /// <summary>
        /// Cancels every token first so threads blocked in TryTake or in the semaphore wait wake up
        /// and leave. It joins them only if they were started, and only after that disposes the
        /// tokens, semaphore and queue the threads use. _disposed makes a second call skip this
        /// work, while base.Dispose is always called.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _indexingThreadCancellation.Cancel();
                _agingThreadCancellation.Cancel();
                _requestCancellation.Cancel();

                if (_threadsStarted)
                {
                    foreach (var thread in _indexingThreads) thread.Join();
                    _agingThread.Join();
                }

                _requestCancellation.Dispose();

                _indexingThreadCancellation.Dispose();
                _agingThreadCancellation.Dispose();
                _agingSem.Dispose();
                _readyBuffers.Dispose();

                _disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
