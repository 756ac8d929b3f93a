/*
 * HTTP shape of one historical tag value, with the same seven fields as HistoricalValueModel,
 * which builds it from its own fields and reads it back in the same order.
 */
using System;
using System.Collections.Generic;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

namespace NationalInstruments.Skyline.TagHistorian.HttpObjects
{
    /// <summary>
    /// HTTP representation of the model that represents tag historical
    /// value
    /// </summary>
    public class HttpHistoricalValue
    {
        public string Id { get; set; }

        public string Path { get; set; }

        public DataType Type { get; set; }

        public string Value { get; set; }

        public DateTime Timestamp { get; set; }

        public Dictionary<string, string> Properties { get; set; }
        
        public DateTime ExpirationDate { get; set; }

        /// <summary>
        /// The dataType argument is stored in Type, and properties keeps the caller's dictionary
        /// reference, so later changes the caller makes to that dictionary show through here.
        /// </summary>
        public HttpHistoricalValue(string id, string path, DataType dataType, string value, DateTime timestamp, Dictionary<string, string> properties, DateTime expirationDate)
        {
            this.Id = id;
            this.Path = path;
            this.Type = dataType;
            this.Value = value;
            this.Timestamp = timestamp;
            this.Properties = properties;
            this.ExpirationDate = expirationDate;
        }
    }
}
