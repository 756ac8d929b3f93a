using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.TagHistorian.DataObjects;
using MongoDB.Bson.Serialization;

namespace NationalInstruments.Skyline.TagHistorian
{
    /// <summary>
    ///     Provides access to the Tag Historian Mongo database API.
    /// </summary>
    public class TagHistorianDatabase
    {
        /// <summary>
        ///     The size of the chunks for the delete samples count operation.
        /// </summary>
        private const int SampleChunkSize = 100000;

        /// <summary>
        ///     The prefix for the metadata collection names.
        /// </summary>
        private const string MetadataCollectionNamePrefix = "Metadata_";

        /// <summary>
        ///     The default username for accessing the Mongo database.
        /// </summary>
        private const string DefaultMongoUser = "nitaghistorian";

        /// <summary>
        ///     The default password for accessing the Mongo database.
        /// </summary>
        private const string DefaultMongoPassword = "<mongo-password>";

        /// <summary>
        ///     The default Mongo database name for this service.
        /// </summary>
        private const string DefaultMongoDatabase = "nitaghistorian";

        /// <summary>
        ///     The name of the collection used to map path names to collection names.
        /// </summary>
        private const string PathMapCollectionName = "PathMap";

        /// <summary>
        ///     Historical database.
        /// </summary>
        private readonly IMongoDatabase _database;

        /// <summary>
        ///     The logger to record events to.
        /// </summary>
        private readonly ITraceLogger _traceLogger;

        /// <summary>
        ///     The database aging <see cref="TracePoint"/>.
        /// </summary>
        private readonly TracePoint _databaseAgingTracePoint;

        /// <summary>
        ///     The quantization level of the database.
        /// </summary>
        private readonly TimeSpan _quanta = new TimeSpan(0, 0, 1);

        /// <summary>
        ///     Used to block collection access while deleting.
        /// </summary>
        private readonly object _pathMapLock = new object();

        /// <summary>
        ///     Creates an instance of the historical database with configuration.
        /// </summary>
        /// <param name="tagHistorianSection">The configuration section for this service.</param>
        /// <param name="traceLogger">The logger to record events to.</param>
        /// <param name="error">Populated if there was a configuration error</param>
        public TagHistorianDatabase(Dictionary<string, string> tagHistorianSection, ITraceLogger traceLogger,
            out Error error)
        {
            // The child logger and aging trace point are created before the null-configuration
            // check, so even a failed construction still has a usable logger.
            _traceLogger = traceLogger.MakeChildLogger("Database");
            _databaseAgingTracePoint = _traceLogger.MakeTracePoint("Aging");

            error = null;

            if (tagHistorianSection == null)
            {
                _traceLogger.Error(
                    "Tag Historian Configuration Missing. Please check TagHistorian.json in Config directory");
                error = new Error(TagHistorianErrorCodes.InvalidConfiguration);
                return;
            }

            // Every Mongo setting falls back to a default when it is missing from the
            // configuration section, so an empty section still yields a complete connection
            // string.
            var mongoHost = ConfigurationManagerService.GetValue(tagHistorianSection, "Mongo.Host", "localhost");
            var mongoPort = ConfigurationManagerService.GetValue(tagHistorianSection, "Mongo.Port", "27018");
            // A configured port of "0" is treated as unset and replaced by the default port.
            mongoPort = mongoPort != "0" ? mongoPort : "27018";
            var mongoUser = ConfigurationManagerService.GetValue(tagHistorianSection, "Mongo.User", DefaultMongoUser);
            var mongoPassword = ConfigurationManagerService.GetValue(tagHistorianSection, "Mongo.Password",
                DefaultMongoPassword);
            var mongoDatabase = ConfigurationManagerService.GetValue(tagHistorianSection, "Mongo.Database",
                DefaultMongoDatabase);
            // Only the password is URL-encoded, so a password containing ':' or '@' still parses;
            // the user, host and database name are inserted as given.
            var mongoClient =
                new MongoClient("mongodb://" + mongoUser + ":" + System.Net.WebUtility.UrlEncode(mongoPassword) + "@" +
                                mongoHost + ":" + mongoPort + "/" + mongoDatabase);
            _database = mongoClient.GetDatabase(mongoDatabase);

            // The serializer is registered process-wide, so every Dictionary<string, string> the
            // driver writes or reads from here on goes through KeyEncodingDictionarySerializer.
            BsonSerializer.RegisterSerializer(typeof(Dictionary<string, string>), new KeyEncodingDictionarySerializer());

            // MongoClient connects lazily, so this command is the first real round trip, which
            // makes bad credentials or an unreachable host show up here instead of on the first
            // insert.
            try
            {
                _database.RunCommand<BsonDocument>(new BsonDocument("usersInfo", mongoUser));
            }
            catch (Exception e) when (e is TimeoutException || e is MongoException)
            {
                _traceLogger.Error(
                    "Unable to authenticate connection to Mongo database. Please check TagHistorian.json in Config directory: {0}",
                    e.Message);
                // The database handle is already assigned when this error is set, so callers must
                // check the out error rather than rely on a null handle.
                error = new Error(TagHistorianErrorCodes.InvalidConfiguration);
            }
        }

        /// <summary>
        ///     Gets the actual collection name for this path
        /// </summary>
        /// <returns>the actual collection name for this path</returns>
        private Error GetCollectionNameForPath(string path, out string collectionName, CancellationToken cancellationToken)
        {

            // The out value stays null both when the path is unmapped and when an error is
            // returned, so callers must check the returned error before treating null as "path not
            // stored".
            collectionName = null;
            try
            {

                // The path map is a single shared collection that links each path to a generated
                // id; the metadata collection for that path is MetadataCollectionNamePrefix plus
                // that id.
                var collection = _database.GetCollection<PathMapModel>(PathMapCollectionName);
                // The lock is re-entrant, so GetMetadataCollection can take it and then call this
                // method without blocking itself.
                lock (_pathMapLock)
                {

                    var options = Builders<PathMapModel>.IndexKeys.Text(m => m.Path);
                    // The text index is requested on every lookup; creating an index with an
                    // identical definition again is accepted by the server, so repeat calls
                    // succeed.
                    collection.Indexes.CreateOneAsync(options, null, cancellationToken).Wait(cancellationToken);
                    // The lookup is an exact match on Path; it does not use the text index, so
                    // paths differing only by case or punctuation map to different collections.
                    var results = collection.FindAsync(Builders<PathMapModel>.Filter.Where(s => s.Path.Equals(path)),
                        null, cancellationToken);
                    results.Wait(cancellationToken);
                    // Only the first mapping is read; if duplicate entries for one path existed,
                    // the rest would be ignored.
                    var collectionId = results.Result.FirstOrDefault(cancellationToken)?.CollectionId;
                    if (collectionId == null)
                    {

                        // Path is not in the database
                        return null;
                    }
                    collectionName = MetadataCollectionNamePrefix + collectionId;
                }
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
            {
                _traceLogger.Error("Database error while getting collection name for path: " + e.Message);
                return new Error(TagHistorianErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(TagHistorianErrorCodes.OperationCanceled);
            }
            // Reaching here with collectionName set means the path is mapped; the collection
            // itself may still be missing, which GetMetadataCollectionIfExists checks separately.
            return null;
        }

        /// <summary>
        ///     Gets's the metadata collection for this path if it exists.
        /// </summary>
        private Error GetMetadataCollectionIfExists(string path, out IMongoCollection<MetadataModel> collection, CancellationToken cancellationToken)
        {
            // Three outcomes: an error, a null collection meaning no data for the path, or a
            // collection handle. Callers treat a null collection as an empty result and create
            // nothing.
            collection = null;

            string requestedCollectionName;
            var error = GetCollectionNameForPath(path, out requestedCollectionName, cancellationToken);
            if (error != null)
            {
                return error;
            }

            // Path is not in the database
            if (requestedCollectionName == null)
            {
                return null;
            }

            try
            {

                // See if metadata collection exists.
                var filter = new BsonDocument("name", requestedCollectionName);
                // The collection is listed by name because GetCollection alone never touches the
                // server and would return a handle even for a collection that was never created.
                var collections = _database.ListCollectionsAsync(new ListCollectionsOptions {Filter = filter}, cancellationToken);
                collections.Wait(cancellationToken);
                var metadataCollectionInfo = collections.Result.FirstOrDefault(cancellationToken);
                // A path can be mapped while its collection is absent, for example after the
                // collection was dropped; that case also yields a null collection with no error.
                if (metadataCollectionInfo != null)
                {
                    collection =
                        _database.GetCollection<MetadataModel>(metadataCollectionInfo["name"].AsString);
                }

            }
            catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
            {
                _traceLogger.Error("Database error while getting metadata collection: " + e.Message);
                return new Error(TagHistorianErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(TagHistorianErrorCodes.OperationCanceled);
            }
            return null;
        }

        /// <summary>
        ///     Gets the metadata collection for this path
        /// </summary>
        /// <returns>the actual collection name for this path</returns>
        private Error GetMetadataCollection(string path, out IMongoCollection<MetadataModel> collection, CancellationToken cancellationToken)
        {

            // Unlike GetMetadataCollectionIfExists, this creates the mapping and the timestamp
            // index when the path is new, so it is meant only for write paths.
            collection = null;
            // The lock spans the lookup and the insert so two writers for a new path cannot both
            // miss the lookup and each insert their own mapping.
            lock (_pathMapLock)
            {
                string requestedCollectionName;
                var error = GetCollectionNameForPath(path, out requestedCollectionName, cancellationToken);
                if (error != null)
                {
                    return error;
                }
                try
                {

                    if (requestedCollectionName == null)
                    {
                        // The id is the hex string of a fresh ObjectId, which keeps the derived
                        // collection name unique per path.
                        var newCollectionId = ObjectId.GenerateNewId().ToString();

                        // Need to store this path in the database.
                        var pathMapCollection = _database.GetCollection<PathMapModel>(PathMapCollectionName);
                        var pathMap = new PathMapModel {CollectionId = newCollectionId, Path = path};
                        // The mapping is written before the collection exists; Mongo creates the
                        // collection implicitly on the index build below or on the first write.
                        pathMapCollection.InsertOne(pathMap, null, cancellationToken);

                        collection =
                            _database.GetCollection<MetadataModel>(MetadataCollectionNamePrefix + newCollectionId);

                        var indexMetadata =
                            Builders<MetadataModel>.IndexKeys.Ascending(m => m.Timestamp);
                        // Bucket lookups filter and sort by Timestamp, so this ascending index is
                        // what keeps those queries from scanning the whole collection.
                        collection.Indexes.CreateOneAsync(indexMetadata, null, cancellationToken).Wait(cancellationToken);
                    }
                    else
                    {

                        // Collection name already exists in database.
                        collection =
                            _database.GetCollection<MetadataModel>(requestedCollectionName);
                    }
                }
                catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
                {
                    _traceLogger.Error("Database error while getting metadata collection: " + e.Message);
                    return new Error(TagHistorianErrorCodes.DatabaseError);
                }
                catch (OperationCanceledException)
                {
                    return new Error(TagHistorianErrorCodes.OperationCanceled);
                }
            }
            return null;
        }

        /// <summary>
        ///     Inserts historical values from queue into datastore.
        /// </summary>
        /// <param name="queue">Queue of datastore model objects</param>
        public Error Insert(Queue<HistoricalValueModel> queue, CancellationToken cancellationToken)
        {
            // Precondition: the queue is not empty, because Peek throws on an empty queue. Only
            // the front item's path is used, so every value drained in this call must share that
            // path.
            IMongoCollection<MetadataModel> metadataCollection;
            var error = GetMetadataCollection(queue.Peek().Path, out metadataCollection, cancellationToken);
            if (error != null)
            {
                // On failure the front item is still dropped, so a caller looping until the queue
                // is empty cannot spin forever on one bad path.
                queue.Dequeue();
                return error;
            }
            return Insert(queue, metadataCollection, cancellationToken);
        }

        /// <summary>
        /// Inserts historical values from queue into datastore.
        /// </summary>
        /// <param name="queue">Queue of datastore model objects</param>
        /// <param name="metadataCollection">The metadata collection to insert into.</param>
        private Error Insert(Queue<HistoricalValueModel> queue, IMongoCollection<MetadataModel> metadataCollection, CancellationToken cancellationToken)
        {
            // Every value drained in this call lands in the bucket of the first item's second; for
            // example 12:00:05.250 and 12:00:05.900 both go to 12:00:05.000.
            var quantaTimestamp = RoundDownToSecond(queue.Peek().Timestamp);
            // Mongo keeps only milliseconds, so bucket keys are whole seconds and always compare
            // exactly.
            var filter = Builders<MetadataModel>.Filter.Where(m => m.Timestamp.Equals(quantaTimestamp));
            // Upsert creates the bucket document the first time a value arrives for that second.
            var options = new UpdateOptions {IsUpsert = true};

            HistoricalValueModel historicalValueModel;
            do
            {
                // The value is removed from the queue before it is written, so a value whose write
                // fails is not retried by this method.
                historicalValueModel = queue.Dequeue();

                // A fresh id is assigned to every value here, overwriting whatever id the caller
                // supplied; later deletes and updates by id rely on this id.
                historicalValueModel.Id = ObjectId.GenerateNewId().ToString();
                // One atomic update sets the bucket key, counts the value, appends it to Values,
                // and keeps OneDecimation at a single element: $push with $each, $sort ascending
                // by Timestamp and $slice 1 leaves only the earliest value in the bucket.
                var updateDefinition = Builders<MetadataModel>.Update.Set(m => m.Timestamp, quantaTimestamp)
                    .Inc(m => m.Count, 1)
                    .Push(m => m.Values, historicalValueModel)
                    .PushEach(m => m.OneDecimation, new List<HistoricalValueModel> { historicalValueModel }, 1, null, Builders<HistoricalValueModel>.Sort.Ascending(m => m.Timestamp));
                try
                {
                    // Each value costs one round trip; batching them would change how the count
                    // and the decimation stay in step.
                    metadataCollection.UpdateOneAsync(filter, updateDefinition, options, cancellationToken).Wait(cancellationToken);
                }
                catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
                {
                    _traceLogger.Error("Database error while inserting historical values: " + e.Message);
                    return new Error(TagHistorianErrorCodes.DatabaseError);
                }
                catch (OperationCanceledException)
                {
                    return new Error(TagHistorianErrorCodes.OperationCanceled);
                }

            } while (queue.Any() && RoundDownToSecond(queue.Peek().Timestamp).Equals(quantaTimestamp));
            return null;
        }

        /// <summary>
        ///     Round down the date to the resolution of the historian.
        ///     <remarks>
        ///         This (quite vile) work around is required because Mongo's DateTime type does not include any sub-millisecond resolution.
        ///     </remarks>
        /// </summary>
        /// <param name="date">The date to round down.</param>
        public DateTime RoundDownToSecond(DateTime date)
        {
            // Truncates to the whole second and keeps Kind. For example 10:15:30.7 becomes
            // 10:15:30.0, and an exact second is returned unchanged.
            return new DateTime(date.Ticks - (date.Ticks % _quanta.Ticks), date.Kind);
        }

        /// <summary>
        ///     Round up the date to the resolution of the historian.
        ///     <remarks>
        ///         This (quite vile) work around is required because Mongo's DateTime type does not include any sub-millisecond resolution.
        ///     </remarks>
        /// </summary>
        /// <param name="date">The date to round up.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming",
            "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "RoundUp")]
        public DateTime RoundUpToSecond(DateTime date)
        {
            // Always moves to the next second, even when the input is already on a whole second:
            // 10:15:30.0 becomes 10:15:31.0, not itself.
            return new DateTime(date.Ticks + (_quanta.Ticks - (date.Ticks % _quanta.Ticks)), date.Kind);
        }

        /// <summary>
        ///     See if the values for a specific path exist in the database.
        /// </summary>
        /// <param name="path">The path for the set of values.</param>
        /// <param name="skip">The number of values to skip for pagination.</param>
        /// <param name="take">The number of values to include in pagination.</param>
        /// <param name="startTime">The start time for values.</param>
        /// <param name="endTime">The end time for values.</param>
        /// <param name="sortOrder">The requester's specified sort order.</param>
        /// <param name="values">The found historical values.</param>
        /// <param name="totalCount">The total number of historical values in this result set.</param>
        /// <param name="cancellationToken">the cancellation token to watch for cancellation</param>
        /// <returns>An error.</returns>
        public Error Query(string path, int skip, int take, DateTime startTime, DateTime endTime, SortOrder sortOrder, out List<HistoricalValueModel> values, out int totalCount, CancellationToken cancellationToken)
        {

            // The out values are set to empty first so every early return, including cancellation,
            // still hands back a usable empty list and a zero count.
            values = new List<HistoricalValueModel>();
            totalCount = 0;

            // Cancellation is checked up front so a cancelled request does not hit the database at
            // all.
            if (cancellationToken.IsCancellationRequested)
            {
                return new Error(TagHistorianErrorCodes.OperationCanceled);
            }

            IMongoCollection<MetadataModel> metadataCollection;
            var error = GetMetadataCollectionIfExists(path, out metadataCollection, cancellationToken);
            if (error != null)
            {
                return error;
            }

            // Metadata collection doesn't exist, empty set
            if (metadataCollection == null)
            {
                return null;
            }

            // The inner method does the paging; this overload only resolves the collection for the
            // path.
            error = Query(metadataCollection, skip, take, startTime, endTime, sortOrder, out values, out totalCount, cancellationToken);
            if (error != null)
            {
                return error;
            }
            return null;
        }

        /// <summary>
        ///     See if the values for a specific path exist in the database.
        /// </summary>
        /// <param name="metadataCollection">The metadata collection to query.</param>
        /// <param name="skip">The number of values to skip for pagination.</param>
        /// <param name="take">The number of values to include in pagination.</param>
        /// <param name="startTime">The start time for values.</param>
        /// <param name="endTime">The end time for values.</param>
        /// <param name="sortOrder">The sort order for returning values.</param>
        /// <param name="values">The found historical values.</param>
        /// <param name="totalCount">The total number of historical values in this result set.</param>
        /// <param name="cancellationToken">the cancellation token to watch for cancellation</param>
        /// <returns>An error.</returns>
        private Error Query(IMongoCollection<MetadataModel> metadataCollection, int skip, int take, DateTime startTime, DateTime endTime, SortOrder sortOrder,
            out List<HistoricalValueModel> values, out int totalCount, CancellationToken cancellationToken)
        {
            // The out values are reset here because this overload can be called directly with a
            // collection.
            values = new List<HistoricalValueModel>();
            totalCount = 0;
            try
            {

                // Support requests submitted before quantization started
                var startInterval = startTime > DateTime.MinValue.ToUniversalTime() + _quanta
                    ? startTime - _quanta
                    : // Found preceeding quanta
                    DateTime.MinValue.ToUniversalTime(); // Hit the beginning of data

                // The bucket filter is only coarse; buckets near the edges can hold values outside
                // [startTime, endTime], which the per-value filter drops.
                var filter = Builders<MetadataModel>.Filter.Where(m => m.Timestamp >= startInterval && m.Timestamp <= endTime);
                var options = new FindOptions<MetadataModel>
                {
                    Sort = sortOrder == SortOrder.ASCENDING
                        ? new SortDefinitionBuilder<MetadataModel>().Ascending(p => p.Timestamp)
                        : new SortDefinitionBuilder<MetadataModel>().Descending(p => p.Timestamp)
                };
                var querySet = metadataCollection.FindAsync(filter, options, cancellationToken);
                querySet.Wait(cancellationToken);
                // The cursor is walked lazily so all matching buckets are not held in memory at
                // once.
                var bucketEnum = querySet.Result.ToEnumerable(cancellationToken);

                var totalSamplesSeen = 0;
                // Every matching bucket is visited even after the page is full, because totalCount
                // has to count all matches, not just the returned page.
                foreach (var metadataModel in bucketEnum)
                {
                    // Check for cancellation
                    cancellationToken.ThrowIfCancellationRequested();

                    // The inclusive bounds match the bucket filter, so a value exactly at endTime
                    // is included. Values inside one bucket keep their insertion order, whatever
                    // the sort order.
                    var historicalValues = metadataModel.Values.FindAll(v => v.Timestamp >= startTime && v.Timestamp <= endTime);
                    // Paging runs in four cases. First: the whole bucket falls before the skip
                    // window, so it is only counted.
                    if (totalSamplesSeen + historicalValues.Count < skip)
                    {
                        totalSamplesSeen += historicalValues.Count;
                    }
                    else if (totalSamplesSeen >= skip + take)
                    {
                        totalSamplesSeen += historicalValues.Count;
                    }
                    else if (totalSamplesSeen >= skip && totalSamplesSeen + historicalValues.Count < skip + take)
                    {
                        values.AddRange(historicalValues);
                        totalSamplesSeen += historicalValues.Count;
                    }
                    else
                    {
                        var toSkip = Math.Max(skip - totalSamplesSeen, 0);
                        var toTake = take - values.Count;
                        var valuesToAdd = historicalValues.Skip(toSkip).Take(toTake);
                        values.AddRange(valuesToAdd);
                        totalSamplesSeen += historicalValues.Count;
                    }
                }
                // totalCount is the number of values in range, independent of skip and take.
                totalCount = totalSamplesSeen;
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
            {
                _traceLogger.Error("Database error while performing query: " + e.Message);
                return new Error(TagHistorianErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(TagHistorianErrorCodes.OperationCanceled);
            }
            return null;
        }

        /// <summary>
        /// This is used to find our starting point when doing decimation
        /// This could return all the data if it has to, to either find the early time or late time
        /// Consider it O(n)
        /// </summary>
        /// <returns>the min or max time for this path that is valid for this query</returns>
        private Error GetMinOrMaxTimeForPath(IMongoCollection<MetadataModel> metadataCollection, DateTime beginRange, bool getMin, out DateTime resultTime, CancellationToken cancellationToken)
        {
            // If no bucket is found, the result stays at the given bound, so an empty collection
            // gives min equal to the start time and max equal to the end time.
            resultTime = beginRange;

            try
            {

                var sorter = getMin ? Builders<MetadataModel>.Sort.Ascending(d => d.Timestamp) : Builders<MetadataModel>.Sort.Descending(d => d.Timestamp);
                // Both value arrays are excluded because only the bucket timestamp is needed here.
                var projection = Builders<MetadataModel>.Projection.Exclude(m => m.OneDecimation).Exclude(m => m.Values);
                var options = new FindOptions<MetadataModel>
                {
                    Projection = projection,
                    Sort = sorter,
                    Limit = 1
                };
                // Min looks for the first bucket at or after the start, inclusive. Max looks for
                // the last bucket strictly before the end, exclusive.
                var filter = getMin ?
                    Builders<MetadataModel>.Filter.Where(m => m.Timestamp >= beginRange) :
                    Builders<MetadataModel>.Filter.Where(m => m.Timestamp < beginRange);
                var minOrMaxResults = metadataCollection.FindAsync(filter, options, cancellationToken);
                minOrMaxResults.Wait(cancellationToken);

                var minOrMaxValue = minOrMaxResults.Result.FirstOrDefault(cancellationToken);

                // If there were values found
                if (minOrMaxValue != null)
                {
                    // min plain min, max adds one to the top value
                    resultTime = getMin ? minOrMaxValue.Timestamp : minOrMaxValue.Timestamp + _quanta;
                }
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
            {
                _traceLogger.Error("Database error while getting min or max time for path: " + e.Message);
                return new Error(TagHistorianErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(TagHistorianErrorCodes.OperationCanceled);
            }
            return null;
        }

        /// <summary>
        /// Gets one decimation from time quanta or range
        /// </summary>
        private Error GetOneDecimationFromTimeQuantaOrRange(IMongoCollection<MetadataModel> metadataCollection, MetadataModel result, DateTime queryStart, DateTime queryEnd, CancellationToken cancellationToken, out HistoricalValueModel value)
        {
            // The value stays null when no bucket exists in the range; callers treat that as
            // "nothing to add", not as an error.
            value = null;
            // Now, check the raw values if there is no value stored in the one decimation field
            // This case covers two scenarios
            // 1) Decimation was set with a value (this method filters out empty time quanta)
            // 2) Aging is happening in the background as we run this query,
            // and we got a list of quanta that have some values in decimation field
            // but the quanta has since been deleeted because it is empty
            // we can just find a quanta that is roughly in the time bucket we are looking for and
            // return the first value
            if (result == null)
            {
                try
                {
                    // Values is excluded because only the bucket id and OneDecimation are needed;
                    // GetOneDecimation fetches a single raw value only if OneDecimation turns out
                    // to be empty.
                    var projection = Builders<MetadataModel>.Projection.Exclude(m => m.Values);
                    var options = new FindOptions<MetadataModel>
                    {
                        Projection = projection,
                        Limit = 1
                    };
                    // This query should index one record based on the filter, which is a decimation count
                    // The range is half-open [queryStart, queryEnd), so adjacent decimation steps
                    // never pick the same bucket twice. No sort is given, so which bucket in the
                    // range is used is up to the server.
                    var filter = Builders<MetadataModel>.Filter.Where(m => m.Timestamp >= queryStart && m.Timestamp < queryEnd);
                    var rawValues = metadataCollection.FindAsync(filter, options, cancellationToken);
                    rawValues.Wait(cancellationToken);
                    result = rawValues.Result.FirstOrDefault(cancellationToken);
                    if (result == null)
                    {
                        // Nothing in the raw values, totally empty time quanta, should have been purged
                        return null;
                    }
                    var error = GetOneDecimation(metadataCollection, result, cancellationToken, out value);
                    if (error != null)
                    {
                        return error;
                    }
                }
                catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
                {
                    _traceLogger.Error(
                        "Database error while getting one decimation for time quanta or range: " + e.Message);
                    return new Error(TagHistorianErrorCodes.DatabaseError);
                }
                catch (OperationCanceledException)
                {
                    return new Error(TagHistorianErrorCodes.OperationCanceled);
                }
            }
            else
            {
                var error = GetOneDecimation(metadataCollection, result, cancellationToken, out value);
                if (error != null)
                {
                    return error;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets one decimation from quantas 
        /// </summary>
        private Error GetOneDecimation(IMongoCollection<MetadataModel> metadataCollection, MetadataModel result, CancellationToken cancellationToken, out HistoricalValueModel value)
        {
            // Precondition: result is not null. The cached earliest value is used when present,
            // avoiding a second round trip.
            value = result.OneDecimation.FirstOrDefault();

            if (value != null)
            {
                // Saves a query, just to make our parameters consistent return out parameter
                return null;
            }
            //  Going form 2 object id lookups to 1 (which is by index)
            //  This should be a point lookup  
            try
            {
                // The slice projection returns only the first element of Values, so a large bucket
                // does not travel over the wire.
                var projection = Builders<MetadataModel>.Projection.Slice(m => m.Values, 0, 1);
                var options = new FindOptions<MetadataModel>
                {
                    Projection = projection,
                    Limit = 1
                };
                // This is a single indexed lookup touching the values array. O(values in time quunta)
                var id = result.Id;
                var filter = Builders<MetadataModel>.Filter.Where(m => m.Id.Equals(id));
                var rawValues = metadataCollection.FindAsync(filter, options, cancellationToken);
                rawValues.Wait(cancellationToken);
                result = rawValues.Result.FirstOrDefault(cancellationToken);
                // The bucket can be deleted between the two reads, for example by aging; then the
                // value is simply null.
                value = result?.Values.FirstOrDefault();
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
            {
                _traceLogger.Error("Database error while getting one decimation: " + e.Message);
                return new Error(TagHistorianErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(TagHistorianErrorCodes.OperationCanceled);
            }
            return null;
        }

        /// <summary>
        ///     See if the decimated values exist in the database.
        /// </summary>
        /// <param name="path">The path for the set of values.</param>
        /// <param name="decimation">The number of values to include in pagination.</param>
        /// <param name="startTime">The start time for values.</param>
        /// <param name="endTime">The end time for values.</param>
        /// <param name="sortOrder">The sort order for the returned decimated buckets.</param>
        /// <param name="values">The found historical values.</param>
        /// <param name="cancellationToken">the cancellation token to watch for cancellation</param>
        /// <returns>An error.</returns>
        public Error DecimatedQuery(string path, int decimation, DateTime startTime, DateTime endTime, SortOrder sortOrder, out List<HistoricalValueModel> values, CancellationToken cancellationToken)
        {

            // The empty list is set first so every early return hands back a usable list.
            values = new List<HistoricalValueModel>();

            if (cancellationToken.IsCancellationRequested)
            {
                return new Error(TagHistorianErrorCodes.OperationCanceled);
            }

            IMongoCollection<MetadataModel> metadataCollection;
            var error = GetMetadataCollectionIfExists(path, out metadataCollection, cancellationToken);
            if (error != null)
            {
                return error;
            }

            // Metadata collection doesn't exist, empty set
            if (metadataCollection == null)
            {
                return null;
            }

            // The inner query gathers values in bucket order with no defined sort; the requested
            // order is applied afterwards.
            error = DecimatedQuery(metadataCollection, decimation, startTime, endTime, out values, cancellationToken);
            if (error != null)
            {
                return error;
            }

            // Sort gets delayed up till the end this should only sort on the returned set.
            // If we returned the whole set we could eat performance here, ~O(n);  Might be useful to sort by quanta then sort each quanta
            // Or consider traversing the query results in order.  
            values = sortOrder == SortOrder.ASCENDING
                ? values.OrderBy(v => v.Timestamp).ToList()
                : values.OrderByDescending(v => v.Timestamp).ToList();
            return null;
        }

        /// <summary>
        ///     See if the values for a specific path exist in the database.
        /// </summary>
        /// <param name="metadataCollection">The metadata collection to query.</param>
        /// <param name="decimation">The number of values to include in pagination.</param>
        /// <param name="startTime">The start time for values.</param>
        /// <param name="endTime">The end time for values.</param>
        /// <param name="values">The found historical values.</param>
        /// <param name="cancellationToken">the cancellation token to watch for cancellation</param>
        /// <returns>An error.</returns>
        private Error DecimatedQuery(IMongoCollection<MetadataModel> metadataCollection, int decimation, DateTime startTime, DateTime endTime,
            out List<HistoricalValueModel> values, CancellationToken cancellationToken)
        {
            // The out list is reset here because this overload can be called directly with a
            // collection.
            values = new List<HistoricalValueModel>();

            DateTime minTime;
            // The window is first shrunk to the buckets that actually hold data, so the steps are
            // spread over real data instead of the requested span.
            var error = GetMinOrMaxTimeForPath(metadataCollection, startTime, true, out minTime, cancellationToken);
            if (error != null)
            {
                return error;
            }

            DateTime maxTime;
            error = GetMinOrMaxTimeForPath(metadataCollection, endTime, false, out maxTime, cancellationToken);
            if (error != null)
            {
                return error;
            }

            // Span divided by quanta
            // normalized by count (useful for aging)
            var bucketSpan = new TimeSpan((maxTime - minTime).Ticks / decimation);

            // don't allow division beyond single quanta
            // With division by quanta we should pretty much get O(size of raw values) for a periodic decimation (constant count to server)
            // but for a wide decimation factor (large time span) we should approach O(decimation count)

            bucketSpan = bucketSpan < _quanta ? _quanta : bucketSpan;

            // The loop yields at most about one value per step, so the result has at most roughly
            // decimation values.
            for (var currentTime = minTime; currentTime < maxTime; currentTime = currentTime + bucketSpan)
            {
                // avoids unnecessary query
                if (maxTime - currentTime < bucketSpan) { break; }

                var requestedTime = currentTime + bucketSpan;
                var projection = Builders<MetadataModel>.Projection.Exclude(m => m.Values);
                // The exact-key lookup needs the rounded second; the range fallback below uses the
                // unrounded times.
                var currentTimeRounded = RoundDownToSecond(currentTime);

                try
                {
                    // The first attempt is an exact match on the bucket at the step's start
                    // second; only when that misses does the helper search the whole step range.
                    var roundedTimeFilter =
                        Builders<MetadataModel>.Filter.Eq(m => m.Timestamp, currentTimeRounded);
                    var options = new FindOptions<MetadataModel>
                    {
                        Projection = projection,
                        Limit = 1
                    };
                    // update count in metadata so we return a maximum quanta as we add samples
                    var rawQuanta = metadataCollection.FindAsync(roundedTimeFilter, options, cancellationToken);
                    rawQuanta.Wait(cancellationToken);
                    var result = rawQuanta.Result.FirstOrDefault(cancellationToken);

                    // result is the metadataModel
                    HistoricalValueModel value;
                    // A null result is passed on deliberately, which makes the helper fall back to
                    // searching the range.
                    error = GetOneDecimationFromTimeQuantaOrRange(metadataCollection, result, currentTime, requestedTime, cancellationToken, out value);
                    if (error != null)
                    {
                        return error;
                    }
                    if (null != value)
                    {
                        // Add first (only) value to list
                        values.Add(value);
                    }
                }
                catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
                {
                    _traceLogger.Error("Database error while performing decimated query: " + e.Message);
                    return new Error(TagHistorianErrorCodes.DatabaseError);
                }
                catch (OperationCanceledException)
                {
                    return new Error(TagHistorianErrorCodes.OperationCanceled);
                }
            }
            return null;
        }

        /// <summary>
        /// Deletes a collection from the database. This is a collection of 
        /// up to 1 second of data.
        /// <remark>
        /// path is a trigger that will alert the historian engine that it is
        /// the owner of the path with the engine.
        /// </remark>
        /// </summary>
        /// <param name="path">Name of the PV in historian. A "/" after the PV is added before calling the database.</param>
        /// <param name="cancellationToken">the cancellation token to watch for cancellation</param>
        /// <returns>Nothing on success or an Error object.</returns>
        public Error DeleteAllValuesForPath(string path, CancellationToken cancellationToken)
        {
            // The lock is not held across the name lookup and the drop, so a concurrent insert can
            // remap the path in between; the drop still uses the collection name read earlier.
            try
            {
                string collectionName;
                var error = GetCollectionNameForPath(path, out collectionName, cancellationToken);
                if (error != null)
                {
                    return error;
                }

                lock (_pathMapLock)
                {
                    // The mapping is removed before the collection is dropped, so if the drop
                    // fails the data is orphaned instead of still being reachable through the
                    // path.
                    _database.GetCollection<PathMapModel>(PathMapCollectionName).DeleteOne(s => s.Path.Equals(path), cancellationToken);
                }

                // A path that was never mapped has no collection, so only the mapping delete runs
                // and the call succeeds.
                if (collectionName != null)
                {
                    _database.DropCollection(collectionName, cancellationToken);
                }
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error("Database error while deleting all values for path: " + e.Message);
                return new Error(TagHistorianErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(TagHistorianErrorCodes.OperationCanceled);
            }
            return null;
        }

        /// <summary>
        ///     Find all values for this path and delete the oldest ones from MongoDB.
        /// </summary>
        /// <param name="path">Name of the path to age.</param>
        /// <param name="maxCount">Maximum number of historical values that can be maintained for given path.</param>
        /// <param name="cancellationToken">the cancellation token to watch for cancellation</param>
        /// <returns>Error object if there were errors.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage",
            "CA2202:Do not dispose objects multiple times", Justification =
                "Seems like a false positive; the warning is generated because of the Where clause inside the for loop.")]
        public Error AgeCountTags(string path, int maxCount, CancellationToken cancellationToken)
        {
            _traceLogger.Log(_databaseAgingTracePoint, "Aging historical values.");

            IMongoCollection<MetadataModel> metadataCollection;
            var error = GetMetadataCollectionIfExists(path, out metadataCollection, cancellationToken);
            if (error != null)
            {
                return error;
            }
            if (metadataCollection == null)
            {
                return null;
            }

            var sampleCountValues = new List<HistoricalValueModel>();
            try
            {
                // I Split out to subbuckets so we can resolve expired memory faster, discard the bucket and start one over for each run
                // There should still be a linear factor here.  we need to hit the db to delete, but can reload from memory each time.

                // Find subbuckets that have sample count values
                var filter = Builders<MetadataModel>.Filter.ElemMatch(m => m.Values,
                    v => v.ExpirationDate.Equals(DateTime.MinValue.ToUniversalTime()));
                var results = metadataCollection.FindAsync(filter, null, cancellationToken);
                results.Wait(cancellationToken);
                // All matching values for the path are loaded into memory before sorting, so the
                // cost grows with the path's total sample count.
                var metadataModels = results.Result.ToEnumerable(cancellationToken);

                var bucketCounter = 0;

                // Walk the subbuckets and find our count values
                foreach (var metadataModel in metadataModels)
                {
                    bucketCounter++;
                    sampleCountValues.AddRange(
                        metadataModel.Values.Where(v =>
                            v.ExpirationDate.Equals(DateTime.MinValue.ToUniversalTime())));
                }
                _traceLogger.Log(_databaseAgingTracePoint, $"Found {bucketCounter} quanta buckets that contain samples.");
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
            {
                _traceLogger.Error("Database Error while aging count tags: " + e.Message);
                return new Error(TagHistorianErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(TagHistorianErrorCodes.OperationCanceled);
            }
            _traceLogger.Log(_databaseAgingTracePoint, $"Found {sampleCountValues.Count} total count values.");

            // Sort and find those values whose count exceeds maxCount to age and remove them from the database
            sampleCountValues =
                sampleCountValues.OrderByDescending(v => v.Timestamp).Skip(maxCount).ToList();

            // A maxCount at or above the number of count values leaves nothing to delete.
            if (!sampleCountValues.Any())
            {
                _traceLogger.Log(_databaseAgingTracePoint, "No sample count values to age.");
                return null;
            }
            _traceLogger.Log(_databaseAgingTracePoint, $"Found {sampleCountValues.Count} sample count values to age.");

            // Get our list of old count tags. Remove in chunks to make sure we are being cancelable
            for (var i = 0; i < sampleCountValues.Count; i += SampleChunkSize)
            {
                // GetRange is given the remaining count on the last chunk: 250000 values give
                // chunks of 100000, 100000 and 50000.
                error = DeleteHistoricalValues(path, sampleCountValues.GetRange(i, Math.Min(sampleCountValues.Count - i, SampleChunkSize)), cancellationToken);
                if (error != null)
                {
                    return error;
                }
            }
            return null;
        }

        /// <summary>
        ///     Gets the live historical values from the database. This is used primarily when removing values by id.
        /// </summary>
        /// <param name="path">Path for which to delete values.</param>
        /// <param name="ids">List of ids to be deleted.</param>
        /// <param name="values">Historical values retrieved from the database.</param>
        /// <param name="cancellationToken">the cancellation token to watch for cancellation</param>
        public Error GetHistoricalValues(string path, IEnumerable<string> ids,
            out List<HistoricalValueModel> values, CancellationToken cancellationToken)
        {
            // The list is reset first so callers always get a list, even on an early return.
            values = new List<HistoricalValueModel>();

            IMongoCollection<MetadataModel> metadataCollection;
            var error = GetMetadataCollectionIfExists(path, out metadataCollection, cancellationToken);
            if (error != null)
            {
                return error;
            }

            if (metadataCollection == null)
            {
                return null;
            }

            // Each id costs its own query, and a failure returns at once, leaving the values
            // gathered so far in the list.
            foreach (var id in ids)
            {
                try
                {
                    // Note: There could exist multiple historical values with the same id
                    // There are a few cases that could cause this:
                    // 1. They store the id through the API and resend them back
                    // 2. We are somehow duplicating the query on the edge nodes
                    // 3. We really do have a collision, unlikely, but you never know.
                    var projection = Builders<MetadataModel>.Projection.ElemMatch(m => m.Values, v => v.Id.Equals(id));
                    var filter = Builders<MetadataModel>.Filter.ElemMatch(m => m.Values, v => v.Id.Equals(id));
                    var options = new FindOptions<MetadataModel>
                    {
                        Projection = projection
                    };
                    var results = metadataCollection.FindAsync(filter, options, cancellationToken);
                    results.Wait(cancellationToken);
                    var historicalValues = results.Result.ToList(cancellationToken);
                    foreach (var historicalValue in historicalValues)
                    {
                        values.AddRange(historicalValue.Values);
                    }
                }
                catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
                {
                    _traceLogger.Error("Database error while getting historical values: " + e.Message);
                    return new Error(TagHistorianErrorCodes.DatabaseError);
                }
                catch (OperationCanceledException)
                {
                    return new Error(TagHistorianErrorCodes.OperationCanceled);
                }
            }
            return null;
        }

        /// <summary>
        /// Deletes a list of historical values from a path
        /// </summary>
        /// <param name="path">Path for which to delete values.</param>
        /// <param name="historicalValueModels">List of IHistoricalValue to be deleted.</param>
        /// <param name="cancellationToken">the cancellation token to watch for cancellation</param>
        public Error DeleteHistoricalValues(string path, IEnumerable<HistoricalValueModel> historicalValueModels, CancellationToken cancellationToken)
        {
            IMongoCollection<MetadataModel> metadataCollection;
            var error = GetMetadataCollectionIfExists(path, out metadataCollection, cancellationToken);
            if (error != null)
            {
                return error;
            }

            if (metadataCollection == null)
            {
                return null;
            }

            foreach (var historicalValueModel in historicalValueModels)
            {
                try
                {
                    // The bucket is found from the value's own timestamp, so the timestamp passed
                    // in must equal the stored one or the value is not found.
                    var quantaTimestamp = RoundDownToSecond(historicalValueModel.Timestamp);
                    var filter = Builders<MetadataModel>.Filter.Where(m => m.Timestamp.Equals(quantaTimestamp));
                    // The value is pulled from both arrays so OneDecimation never points at a
                    // value that no longer exists, and Count drops by one.
                    var update = Builders<MetadataModel>.Update
                        .PullFilter(m => m.Values, v => v.Id.Equals(historicalValueModel.Id))
                        .PullFilter(m => m.OneDecimation, v => v.Id.Equals(historicalValueModel.Id))
                        .Inc(v => v.Count, -1);
                    // Count drops by one even when nothing was pulled, so for an id that is not in
                    // the matching bucket the count drifts below the real number of values.
                    metadataCollection.UpdateOneAsync(filter, update, null, cancellationToken).Wait(cancellationToken);
                }
                catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
                {
                    _traceLogger.Error("Database error while deleting historical values: " + e.Message);
                    return new Error(TagHistorianErrorCodes.DatabaseError);
                }
                catch (Exception e) when (e is FormatException || e.InnerException is FormatException)
                {
                    return new Error(TagHistorianErrorCodes.InvalidId, historicalValueModel.Id);
                }
                catch (OperationCanceledException)
                {
                    return new Error(TagHistorianErrorCodes.OperationCanceled);
                }
            }

            // Buckets emptied by the pulls are removed here, which is why the delete counts on
            // DeleteEmptyQuanta running afterwards.
            return DeleteEmptyQuanta(metadataCollection, cancellationToken);
        }

        /// <summary>
        /// Deletes a list of historical values by id from a path
        /// </summary>
        /// <param name="path">Path for which to delete values.</param>
        /// <param name="ids">List of ids to be deleted.</param>
        /// <param name="cancellationToken">the cancellation token to watch for cancellation</param>
        public Error DeleteHistoricalValues(string path, IEnumerable<string> ids, CancellationToken cancellationToken)
        {
            IMongoCollection<MetadataModel> metadataCollection;
            var error = GetMetadataCollectionIfExists(path, out metadataCollection, cancellationToken);
            if (error != null)
            {
                return error;
            }

            if (metadataCollection == null)
            {
                return null;
            }

            foreach (var id in ids)
            {
                try
                {
                    // The filter needs $elemMatch so only buckets that actually hold the id are
                    // touched and decremented.
                    var filter = Builders<MetadataModel>.Filter.ElemMatch(m => m.Values, v => v.Id.Equals(id));
                    var update = Builders<MetadataModel>.Update
                        .PullFilter(m => m.Values, v => v.Id.Equals(id))
                        .PullFilter(m => m.OneDecimation, v => v.Id.Equals(id))
                        .Inc(v => v.Count, -1);
                    // UpdateMany covers the case where the same id appears in several buckets.
                    metadataCollection.UpdateManyAsync(filter, update, null, cancellationToken).Wait(cancellationToken);
                }
                catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
                {
                    _traceLogger.Error("Database error while deleting historical values: " + e.Message);
                    return new Error(TagHistorianErrorCodes.DatabaseError);
                }
                catch (Exception e) when (e is FormatException || e.InnerException is FormatException)
                {
                    return new Error(TagHistorianErrorCodes.InvalidId, id);
                }
                catch (OperationCanceledException)
                {
                    return new Error(TagHistorianErrorCodes.OperationCanceled);
                }
            }

            // Empty buckets left behind by the pulls are removed afterwards.
            return DeleteEmptyQuanta(metadataCollection, cancellationToken);
        }

        /// <summary>
        /// Deletes a all historical values inside the time window
        /// </summary>
        /// <param name="path">Path for which to delete values.</param>
        /// <param name="startTime">Time inclusive to being deleting values</param>
        /// <param name="endTime">Time exclusive to end deleting values</param>
        /// <param name="cancellationToken">the cancellation token to watch for cancellation</param>
        public Error DeleteHistoricalValues(string path, DateTime startTime, DateTime endTime, CancellationToken cancellationToken)
        {
            IMongoCollection<MetadataModel> metadataCollection;
            var error = GetMetadataCollectionIfExists(path, out metadataCollection, cancellationToken);
            if (error != null)
            {
                return error;
            }
            // Empty set
            if (metadataCollection == null)
            {
                return null;
            }
            try
            {
                // The range is half-open: startTime inclusive, endTime exclusive.
                var filter = Builders<MetadataModel>.Filter.ElemMatch(m => m.Values, v => v.Timestamp >= startTime && v.Timestamp < endTime);
                // Count drops by one per bucket even when several values are pulled from it, so
                // after this Count can exceed the number of values left.
                var update = Builders<MetadataModel>.Update
                    .PullFilter(m => m.Values, v => v.Timestamp >= startTime && v.Timestamp < endTime)
                    .PullFilter(m => m.OneDecimation, v => v.Timestamp >= startTime && v.Timestamp < endTime)
                    .Inc(v => v.Count, -1);
                metadataCollection.UpdateManyAsync(filter, update, null, cancellationToken).Wait(cancellationToken);
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
            {
                _traceLogger.Error("Database error while deleting historical values by date range: " + e.Message);
                return new Error(TagHistorianErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(TagHistorianErrorCodes.OperationCanceled);
            }
            return DeleteEmptyQuanta(metadataCollection, cancellationToken);
        }

        /// <summary>
        /// Update the properties for the provided historical values
        /// </summary>
        /// <param name="path">Path for which to update.</param>
        /// <param name="historicalValueUpdateModels">List of HistoricalValueUpdateModels to be updated.</param>
        /// <param name="cancellationToken">the cancellation token to watch for cancellation</param>
        /// <returns>an error object if non-null.</returns>
        public ErrorEntry UpdateValues(string path, IEnumerable<HistoricalValueUpdateModel> historicalValueUpdateModels, CancellationToken cancellationToken, out List<HistoricalValueUpdateModel> failed)
        {
            // Errors are gathered rather than returned early, so one failing update does not stop
            // the rest; the failed list records which models failed.
            ErrorEntry error = null;
            failed = new List<HistoricalValueUpdateModel>();
            foreach (var historicalValueUpdateModel in historicalValueUpdateModels)
            {
                UpdateDefinition<MetadataModel> updateDefinition = null;
                UpdateDefinition<MetadataModel> oneDecimationUpdateDefinition = null;

                // Inside this check ExpirationDate always has a value, so the UtcNow fallback is
                // never used.
                if (historicalValueUpdateModel.ExpirationDate.HasValue)
                {
                    var expirationDateTarget = historicalValueUpdateModel.ExpirationDate ?? DateTime.UtcNow;
                    // FirstMatchingElement turns into Mongo's positional '$' operator, which updates
                    // the first array element matched by the filter in the same update.
                    updateDefinition = Builders<MetadataModel>.Update.Set(m => m.Values.FirstMatchingElement().ExpirationDate, expirationDateTarget);
                    // OneDecimation holds a copy of the value, so its expiry is updated separately
                    // to keep the two copies the same.
                    oneDecimationUpdateDefinition = Builders<MetadataModel>.Update.Set(m => m.OneDecimation.FirstMatchingElement().ExpirationDate, expirationDateTarget);
                }
                if (historicalValueUpdateModel.Properties != null)
                {
                    // When both an expiry and properties are given, they join into one update
                    // definition per array.
                    updateDefinition = updateDefinition?.Set(m => m.Values.FirstMatchingElement().Properties, historicalValueUpdateModel.Properties)
                        ?? Builders<MetadataModel>.Update.Set(m => m.Values.FirstMatchingElement().Properties, historicalValueUpdateModel.Properties);
                    oneDecimationUpdateDefinition = oneDecimationUpdateDefinition?.Set(m => m.OneDecimation.FirstMatchingElement().Properties, historicalValueUpdateModel.Properties)
                        ?? Builders<MetadataModel>.Update.Set(m => m.OneDecimation.FirstMatchingElement().Properties, historicalValueUpdateModel.Properties);
                }
                // Models that change neither the expiry nor the properties are skipped without any
                // database call.
                if (updateDefinition != null || oneDecimationUpdateDefinition != null)
                {
                    IMongoCollection<MetadataModel> metadataCollection;
                    // GetMetadataCollection is used instead of the IfExists variant, so updating a
                    // path that was never stored creates its mapping and collection.
                    var localError = GetMetadataCollection(path, out metadataCollection, cancellationToken);
                    if (localError != null)
                    {

                        error = AddErrorToInnerErrors(error, localError);

                        failed.Add(historicalValueUpdateModel);

                    }
                    else
                    {
                        try
                        {
                            var tasks = new List<System.Threading.Tasks.Task>();
                            if (updateDefinition != null)
                            {
                                // The positional update needs an array condition in the filter, so
                                // the filter matches on Values holding this id.
                                var filter =
                                    Builders<MetadataModel>.Filter.Where(
                                        m => m.Values.Any(v => v.Id.Equals(historicalValueUpdateModel.Id)));

                                // Both updates are started and then awaited together; UpdateOne
                                // touches only the first matching bucket.
                                var task =
                                    metadataCollection.UpdateOneAsync(filter, updateDefinition, null, cancellationToken);
                                tasks.Add(task);
                            }
                            if (oneDecimationUpdateDefinition != null)
                            {
                                // A value may be absent from OneDecimation; then this update
                                // matches nothing, which is not treated as an error.
                                var filter =
                                    Builders<MetadataModel>.Filter.Where(
                                        m => m.OneDecimation.Any(v => v.Id.Equals(historicalValueUpdateModel.Id)));

                                var task2 =
                                    metadataCollection.UpdateOneAsync(filter, oneDecimationUpdateDefinition, null, cancellationToken);
                                tasks.Add(task2);
                            }
                            System.Threading.Tasks.Task.WaitAll(tasks.ToArray(), cancellationToken);
                        }
                        catch (Exception e) when (e is MongoException || e is TimeoutException)
                        {
                            _traceLogger.Error("Database error while updating values: " + e.Message);
                            error = AddErrorToInnerErrors(error, new Error(TagHistorianErrorCodes.DatabaseError));
                            failed.Add(historicalValueUpdateModel);
                        }
                        catch (AggregateException e)
                        {
                            _traceLogger.Error("Database error while updating values: " + e.Message);
                            error = AddErrorToInnerErrors(error, new Error(TagHistorianErrorCodes.DatabaseError));
                            failed.Add(historicalValueUpdateModel);
                        }
                        catch (OperationCanceledException)
                        {
                            error = AddErrorToInnerErrors(error, new Error(TagHistorianErrorCodes.OperationCanceled));
                            failed.Add(historicalValueUpdateModel);
                        }
                    }
                }
            }
            // Null means every update succeeded; otherwise one DatabaseError entry carries each
            // failure in its InnerErrors.
            return error;

        }

        /// <summary>
        /// Deletes expired values from MongoDB.
        /// </summary>
        /// <param name="cancellationToken">the cancellation token to watch for cancellation</param>
        /// <returns>Error object on error otherwise null.</returns>
        public Error DeleteExpiredValues(CancellationToken cancellationToken)
        {
            _traceLogger.Log(_databaseAgingTracePoint, "Deleting expired values.");

            // The collection names are copied first so no cursor stays open during the long
            // deletion pass below.
            var metadataCollections = new List<string>();
            try
            {
                // Our decimation collections are empty and share metadata collection names.
                // We need to take a copy here to release the db after we ask it for the list of collections, don't 
                // carry the lock while we delete from the db, or we'll get some crazy deadlocks.
                var expiredQueryResult = _database.ListCollectionsAsync(null, cancellationToken);
                expiredQueryResult.Wait(cancellationToken);
                var collections = expiredQueryResult.Result.ToEnumerable(cancellationToken);
                metadataCollections.AddRange(
                    collections.Select(collection => collection["name"].AsString));
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
            {
                _traceLogger.Error("Database error while deleting expired values: " + e.Message);
                return new Error(TagHistorianErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(TagHistorianErrorCodes.OperationCanceled);
            }
            foreach (var metadataCollectionName in metadataCollections)
            { 
                var metadataCollection = _database.GetCollection<MetadataModel>(metadataCollectionName);
                // Delete expired values from quantum.
                try
                {
                    // DateTime.MinValue and DateTime.MaxValue in UTC are treated as "no expiry"
                    // and are never purged.
                    var historyFilter = Builders<MetadataModel>.Filter.ElemMatch(m => m.Values,
                        v => (v.ExpirationDate != DateTime.MinValue.ToUniversalTime()) &&
                             (v.ExpirationDate < DateTime.UtcNow) &&
                             (v.ExpirationDate != DateTime.MaxValue.ToUniversalTime()));
                    var historyUpdate = Builders<MetadataModel>.Update
                        .PullFilter(m => m.Values,
                            v => (v.ExpirationDate != DateTime.MinValue.ToUniversalTime()) &&
                                 (v.ExpirationDate < DateTime.UtcNow) &&
                                 (v.ExpirationDate != DateTime.MaxValue.ToUniversalTime()))
                        .Inc(v => v.Count, -1);
                    metadataCollection.UpdateManyAsync(historyFilter, historyUpdate, null, cancellationToken)
                        .Wait(cancellationToken);

                    // OneDecimation is purged with the same rule so no decimated copy remains of
                    // an expired value.
                    var decimatedFilter = Builders<MetadataModel>.Filter.ElemMatch(m => m.OneDecimation,
                        v => (v.ExpirationDate != DateTime.MinValue.ToUniversalTime()) &&
                             (v.ExpirationDate < DateTime.UtcNow) &&
                             (v.ExpirationDate != DateTime.MaxValue.ToUniversalTime()));
                    var decimatedUpdate = Builders<MetadataModel>.Update
                        .PullFilter(m => m.OneDecimation,
                            v => (v.ExpirationDate != DateTime.MinValue.ToUniversalTime()) &&
                                 (v.ExpirationDate < DateTime.UtcNow) &&
                                 (v.ExpirationDate != DateTime.MaxValue.ToUniversalTime()));
                    metadataCollection.UpdateManyAsync(decimatedFilter, decimatedUpdate, null, cancellationToken)
                        .Wait(cancellationToken);
                }
                catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
                {
                    _traceLogger.Error("Database error while deleting expired values: " + e.Message);
                    return new Error(TagHistorianErrorCodes.DatabaseError);
                }
                catch (OperationCanceledException)
                {
                    return new Error(TagHistorianErrorCodes.OperationCanceled);
                }
                // Delete empty quantum.
                var error = DeleteEmptyQuanta(metadataCollection, cancellationToken);
                if (error != null)
                {
                    return error;
                }
            }
            return null;
        }

        /// <summary>
        ///     Deletes quanta time buckets with no data.
        /// </summary>
        /// <param name="metadataCollection">The metadata collection to query.</param>
        public Error DeleteEmptyQuanta(IMongoCollection<MetadataModel> metadataCollection, CancellationToken cancellationToken)
        {
            _traceLogger.Log(_databaseAgingTracePoint, "Deleting empty quanta.");

            try
            {
                // Emptiness is judged from the Values array, not Count, since Count can drift from
                // the real number of values.
                var filter = Builders<MetadataModel>.Filter.Size(v => v.Values, 0);
                metadataCollection.DeleteManyAsync(filter, cancellationToken).Wait(cancellationToken);
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
            {
                _traceLogger.Error("Database error while deleting empty quanta: " + e.Message);
                return new Error(TagHistorianErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(TagHistorianErrorCodes.OperationCanceled);
            }
            return null;
        }

        /// <summary>
        ///     Collapses available values into one value per quanta for queries requesting decimation.
        /// </summary>
        public Error SetDecimationForQuanta(CancellationToken cancellationToken)
        {
            _traceLogger.Log(_databaseAgingTracePoint, "Setting decimation for quanta.");

            try
            {
                // Every collection is visited, including PathMap.
                var queryResult = _database.ListCollectionsAsync(null, cancellationToken);
                queryResult.Wait(cancellationToken);
                foreach (var metadataCollectionName in
                    queryResult.Result.ToEnumerable(cancellationToken)
                        .Select(collection => collection["name"].AsString))
                {
                    var metadataCollection = _database.GetCollection<MetadataModel>(metadataCollectionName);
                    // If one decimation isn't empty and values aren't empty and one of the operations later fails, calling this each minute we will free all of the space eventually.

                    var filter =
                        Builders<MetadataModel>.Filter.Size(m => m.OneDecimation, 0) &
                        Builders<MetadataModel>.Filter.Not(Builders<MetadataModel>.Filter.Size(v => v.Values, 0));
                    var query = metadataCollection.FindAsync(filter, null, cancellationToken);
                    query.Wait(cancellationToken);
                    // ToList loads the matching buckets fully before updating so the updates do
                    // not run against an open cursor.
                    foreach (var metadataModel in query.Result.ToList())
                    {
                        var idFilter = Builders<MetadataModel>.Filter.Where(m => m.Id.Equals(metadataModel.Id));
                        var update = Builders<MetadataModel>.Update.Set(m => m.OneDecimation,
                            new List<HistoricalValueModel> {metadataModel.Values.FirstOrDefault()});
                        metadataCollection.UpdateOneAsync(idFilter, update, null, cancellationToken)
                            .Wait(cancellationToken);
                    }
                }
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException || e.InnerException is MongoException || e.InnerException is TimeoutException)
            {
                _traceLogger.Error("Database error while setting decimation for quanta: " + e.Message);
                return new Error(TagHistorianErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(TagHistorianErrorCodes.OperationCanceled);
            }
            return null;
        }

        /// <summary>
        /// Add a single error to our error
        /// </summary>
        private ErrorEntry AddErrorToInnerErrors(ErrorEntry errorEntry, Error error)
        {
            // The outer entry is always DatabaseError, even when all the inner errors are
            // cancellations.
            errorEntry = errorEntry ?? new ErrorEntry
            {
                Name = TagHistorianErrorCodes.DatabaseError.Name,
                Message = TagHistorianErrorCodes.DatabaseError.Message,
                InnerErrors = new List<ErrorEntry>(),
                Args = new List<string>()
            };
            // Args is never left null, so consumers can iterate it safely.
            errorEntry.InnerErrors.Add(new ErrorEntry {Name = error.Name, Message = error.Info, InnerErrors = new List<ErrorEntry>(), Args = error.Args ?? new List<string>()});
            return errorEntry;
        }
    }
}
