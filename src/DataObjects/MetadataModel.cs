using System;
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson;

namespace NationalInstruments.Skyline.TagHistorian.DataObjects
{
    /// <summary>
    /// Database representative model that contains important information for
    /// the values collection. The metadata has a time stamp, a total count value
    /// which informs us about count of values and also values which are used
    /// to store values.
    /// </summary>
    public class MetadataModel
    {
        /// <summary>
        /// Stored as an ObjectId in MongoDB but kept as a string here, so a string that is not a
        /// valid ObjectId cannot be serialized.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        /// <summary>
        /// Stored as a BSON document rather than a plain date.
        /// </summary>
        [BsonRepresentation(BsonType.Document)]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Set by the caller; nothing here keeps it equal to Values.Count.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// A second list of values kept apart from Values in the same record.
        /// </summary>
        public List<HistoricalValueModel> OneDecimation { get; set; }

        public List<HistoricalValueModel> Values { get; set; }

        /// <summary>
        /// A null list becomes an empty one, so readers of this record never see null for either
        /// list.
        /// </summary>
        public MetadataModel(string id, DateTime timestamp, int count, List<HistoricalValueModel> oneDecimation, List<HistoricalValueModel> values)
        {
            this.Id = id;
            this.Timestamp = timestamp;
            this.Count = count;
            this.OneDecimation = oneDecimation == null ? new List<HistoricalValueModel>() : oneDecimation;
            this.Values = values == null ? new List<HistoricalValueModel>() : values;
        }
    }
}
