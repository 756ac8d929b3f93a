using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.TagHistorian;
using NationalInstruments.Skyline.TagHistorian.DataObjects;
using Xunit;

namespace NationalInstruments.Skyline.TagHistorian.Tests
{
    /// <summary>
    /// Rules that need neither MongoDB nor Redis.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void CsvHasHeaderRowAndOneRowPerValueWithInvariantTwelveHourTimestamps()
        {
            var values = new[]
            {
                new HistoricalValueModel("a.b", DataType.Double, "1.5", new DateTime(2018, 1, 3, 14, 5, 9, DateTimeKind.Utc), null, DateTime.MaxValue),
                new HistoricalValueModel("a.c", DataType.String, "x,y", new DateTime(2018, 1, 3, 9, 0, 0, DateTimeKind.Utc), null, DateTime.MaxValue),
            };

            var csv = Encoding.UTF8.GetString(new HistoricalValuesCsvBuilder().CreateCsv(values));

            var rows = csv.Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal(new[] { "Path,Type,Timestamp,Value", "a.b,Double,01/03/2018 02:05:09 PM,1.5", "a.c,String,01/03/2018 09:00:00 AM,\"x,y\"" }, rows);
            Assert.Equal("Path,Type,Timestamp,Value", Encoding.UTF8.GetString(new HistoricalValuesCsvBuilder().CreateCsv(new HistoricalValueModel[0])));
        }

        [Fact]
        public void DictionaryKeysWithDotsAndDollarsRoundTripThroughValidFieldNames()
        {
            var serializer = new KeyEncodingDictionarySerializer();
            var properties = new Dictionary<string, string> { ["a.b"] = "1", ["$c"] = "2", ["d$.%2E"] = "3", ["plain"] = null };

            var document = new BsonDocument();
            using (var writer = new BsonDocumentWriter(document))
            {
                writer.WriteStartDocument();
                writer.WriteName("p");
                serializer.Serialize(BsonSerializationContext.CreateRoot(writer), properties);
                writer.WriteName("n");
                serializer.Serialize(BsonSerializationContext.CreateRoot(writer), null);
                writer.WriteEndDocument();
            }

            Assert.All(document["p"].AsBsonDocument.Names, name => Assert.False(name.Contains(".") || name.StartsWith("$")));
            using (var reader = new BsonDocumentReader(document))
            {
                reader.ReadStartDocument();
                reader.ReadName();
                Assert.Equal(properties, serializer.Deserialize(BsonDeserializationContext.CreateRoot(reader)));
                reader.ReadName();
                Assert.Null(serializer.Deserialize(BsonDeserializationContext.CreateRoot(reader)));
            }
        }
    }
}
