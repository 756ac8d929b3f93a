using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.TagHistorian.DataObjects;
using Xunit;

namespace NationalInstruments.Skyline.TagHistorian.Tests
{
    /// <summary>
    /// The one TagHistorianDatabase of the test process (its constructor registers a process-wide
    /// serializer), on the services that stubs/with-services starts.
    /// </summary>
    public class DatabaseFixture
    {
        public DatabaseFixture()
        {
            Section = ConfigurationManagerService.GetSection(ConfigurationManagerService.ReadSections("TagHistorian"), "TagHistorian");
            Database = new TagHistorianDatabase(Section, new TraceLogger("Tests"), out var error);
            Assert.Null(error);
        }

        public Dictionary<string, string> Section { get; }

        public TagHistorianDatabase Database { get; }
    }

    public class DatabaseTests : IClassFixture<DatabaseFixture>
    {
        private static readonly DateTime T0 = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);
        private readonly TagHistorianDatabase _database;
        private readonly Dictionary<string, string> _section;
        private readonly string _path = "test." + Guid.NewGuid().ToString("N");

        public DatabaseTests(DatabaseFixture fixture)
        {
            _database = fixture.Database;
            _section = fixture.Section;
        }

        /// <summary>
        /// Stores values of the test's path as the indexing threads do, one value per offset in
        /// milliseconds from T0, each with the given expiration.
        /// </summary>
        private List<HistoricalValueModel> Insert(DateTime expiration, params int[] milliseconds)
        {
            var values = milliseconds.Select(ms => new HistoricalValueModel(_path, DataType.Int, ms.ToString(), T0.AddMilliseconds(ms), null, expiration)).ToList();
            var queue = new Queue<HistoricalValueModel>(values);
            while (queue.Any())
            {
                Assert.Null(_database.Insert(queue, CancellationToken.None));
            }
            return values;
        }

        private List<string> Query(int skip, int take, DateTime start, DateTime end, SortOrder order, out int totalCount)
        {
            Assert.Null(_database.Query(_path, skip, take, start, end, order, out var values, out totalCount, CancellationToken.None));
            return values.Select(v => v.Value).ToList();
        }

        private List<string> All()
        {
            return Query(0, 1000, DateTime.MinValue, DateTime.MaxValue, SortOrder.Ascending, out _);
        }

        [Fact]
        public void QueryPagesAcrossOneSecondBucketsAndCountsEveryMatch()
        {
            Insert(DateTime.MaxValue, 100, 500, 1100, 1500, 2100, 2500);

            Assert.Equal(new[] { "500", "1100", "1500" }, Query(1, 3, DateTime.MinValue, DateTime.MaxValue, SortOrder.Ascending, out var total));
            Assert.Equal(6, total);
            Assert.Equal(new[] { "2100", "2500", "1100" }, Query(0, 3, DateTime.MinValue, DateTime.MaxValue, SortOrder.Descending, out total));
            Assert.Equal(new[] { "1100", "1500", "2100" }, Query(0, 10, T0.AddSeconds(1), T0.AddMilliseconds(2100), SortOrder.Ascending, out total));
            Assert.Equal(3, total);
            Assert.Empty(Query(6, 10, DateTime.MinValue, DateTime.MaxValue, SortOrder.Ascending, out total));
            Assert.Equal(6, total);
        }

        [Fact]
        public void DecimatedQueryGivesOneValuePerStepSorted()
        {
            Insert(DateTime.MaxValue, Enumerable.Range(0, 10).SelectMany(s => new[] { s * 1000, s * 1000 + 300 }).ToArray());

            Assert.Null(_database.DecimatedQuery(_path, 5, DateTime.MinValue, DateTime.MaxValue, SortOrder.Descending, out var values, CancellationToken.None));

            Assert.Equal(new[] { "8000", "6000", "4000", "2000", "0" }, values.Select(v => v.Value));
        }

        [Fact]
        public void AgeCountTagsKeepsOnlyTheNewestCountValues()
        {
            Insert(DateTime.MinValue, 0, 1000, 1500, 3000, 4000);
            Insert(DateTime.MaxValue, 500);

            Assert.Null(_database.AgeCountTags(_path, 2, CancellationToken.None));

            Assert.Equal(new[] { "500", "3000", "4000" }, All());
        }

        [Fact]
        public void DeleteExpiredValuesKeepsFutureMinAndMaxExpirations()
        {
            Insert(DateTime.UtcNow.AddHours(-1), 0);
            Insert(DateTime.UtcNow.AddHours(1), 1000);
            Insert(DateTime.MinValue, 2000);
            Insert(DateTime.MaxValue, 3000);

            Assert.Null(_database.DeleteExpiredValues(CancellationToken.None));

            Assert.Equal(new[] { "1000", "2000", "3000" }, All());
        }

        [Fact]
        public void SetDecimationForQuantaFillsEmptyDecimationBuckets()
        {
            var values = Insert(DateTime.MaxValue, 100, 200, 300);
            var client = new MongoClient($"mongodb://{_section["Mongo.User"]}:{_section["Mongo.Password"]}@localhost:{_section["Mongo.Port"]}/{_section["Mongo.Database"]}");
            var database = client.GetDatabase(_section["Mongo.Database"]);
            var collectionId = database.GetCollection<BsonDocument>("PathMap").Find(new BsonDocument("Path", _path)).First()["CollectionId"].AsObjectId;
            var bucket = database.GetCollection<BsonDocument>("Metadata_" + collectionId);
            Func<IEnumerable<string>> decimation = () => bucket.Find(new BsonDocument()).First()["OneDecimation"].AsBsonArray.Select(v => v["Value"].AsString);
            Assert.Equal(new[] { "100" }, decimation());

            // Deleting the decimated value empties OneDecimation (the service's aging thread, which
            // runs on every flush, may fill it again at any time).
            Assert.Null(_database.DeleteHistoricalValues(_path, new[] { values[0].Id }, CancellationToken.None));
            Assert.Null(_database.SetDecimationForQuanta(CancellationToken.None));

            Assert.Equal(new[] { "200" }, decimation());
        }

        [Fact]
        public void DeletingAMalformedIdGivesInvalidId()
        {
            Insert(DateTime.MaxValue, 0);

            var error = _database.DeleteHistoricalValues(_path, new[] { "not-an-id" }, CancellationToken.None);

            Assert.Equal(TagHistorianErrorCodes.InvalidId.Name, error.Name);
            Assert.Equal(new[] { "not-an-id" }, error.Args);
            Assert.Equal(new[] { "0" }, All());
        }
    }
}
