using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson;
using NationalInstruments.Skyline.TagHistorian.HttpObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

namespace NationalInstruments.Skyline.TagHistorian.DataObjects
{
    /// <summary>
    /// This model is used to decouple the transport process from the database modelling process.
    /// </summary>
    public class HistoricalValueModel
    {
        /// <summary>
        /// Generated id when model is created.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        /// <summary>
        /// Path of the value
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Data Type of the value
        /// </summary>
        public DataType Type { get; set; }

        /// <summary>
        /// Value which's coming from ingestion process
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Timestamp of the value which's coming from ingestion process
        /// </summary>
        [BsonRepresentation(BsonType.Document)]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Expiration date of the value
        /// </summary>
        [BsonRepresentation(BsonType.Document)]
        public DateTime ExpirationDate { get; set; }

        /// <summary>
        /// Properties of the value
        /// </summary>
        public Dictionary<String, String> Properties { get; set; }

        /// <summary>
        /// Runs the path-based constructor first and then sets Id, so both constructors fill the
        /// same fields.
        /// </summary>
        public HistoricalValueModel(string id, string path, DataType type, string value, DateTime timestamp, Dictionary<string, string> properties, DateTime expirationDate)
            : this(path, type, value, timestamp, properties, expirationDate)
        {
            this.Id = id;
        }

        /// <summary>
        /// Leaves Id null so that MongoDB assigns one on insert, as the Id comment says.
        /// </summary>
        public HistoricalValueModel(string path, DataType type, string value, DateTime timestamp, Dictionary<string, string> properties, DateTime expirationDate)
        {
            this.Path = path;
            this.Type = type;
            this.Value = value;
            this.Timestamp = timestamp;
            this.Properties = properties;
            this.ExpirationDate = expirationDate;
        }

        /// <summary>
        /// Copies every field one for one, including a Properties reference shared with the source.
        /// </summary>
        public static HistoricalValueModel ToHistoricalValueModel(HistoricalValue historicalValue)
        {
            return new HistoricalValueModel(historicalValue.Id, historicalValue.Path, historicalValue.Type, historicalValue.Value, historicalValue.Timestamp, historicalValue.Properties, historicalValue.ExpirationDate);
        }

        /// <summary>
        /// Same copy from the HTTP shape; a missing expiration arrives as DateTime.MinValue because
        /// the field is not nullable.
        /// </summary>
        public static HistoricalValueModel ToHistoricalValueModel(HttpHistoricalValue httpHistoricalValue)
        {
            return new HistoricalValueModel(httpHistoricalValue.Id, httpHistoricalValue.Path, httpHistoricalValue.Type, httpHistoricalValue.Value, httpHistoricalValue.Timestamp, httpHistoricalValue.Properties, httpHistoricalValue.ExpirationDate);
        }

        /// <summary>
        /// Converts back to the message type; the Properties dictionary is shared, not cloned.
        /// </summary>
        public HistoricalValue ToHistoricalValue()
        {
            return new HistoricalValue
            {
                Id = this.Id,
                Path = this.Path,
                Type = this.Type,
                Value = this.Value,
                Timestamp = this.Timestamp,
                Properties = this.Properties,
                ExpirationDate = this.ExpirationDate
            };
        }

        /// <summary>
        /// Builds the HTTP reply form; since both types carry the same seven fields, nothing is
        /// lost in the conversion.
        /// </summary>
        public HttpHistoricalValue ToHttpHistoricalValue()
        {
            return new HttpHistoricalValue(this.Id, this.Path, this.Type, this.Value, this.Timestamp, this.Properties, this.ExpirationDate);
        }
    }
}
