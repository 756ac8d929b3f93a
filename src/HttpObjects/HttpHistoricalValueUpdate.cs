/*
 * HTTP shape of a request to change one historical value's properties and expiration date,
 * matching HistoricalValueUpdateModel field for field.
 */
using System;
using System.Collections.Generic;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using Newtonsoft.Json;
using NationalInstruments.Skyline.TagHistorian.DataObjects;

namespace NationalInstruments.Skyline.TagHistorian.HttpObjects
{
    /// <summary>
    /// HTTP representation of the model that is provided when requesting to
    /// update historical tag values.
    /// </summary>
    public class HttpHistoricalValueUpdate
    {
        public string Id { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// The argument order is id, properties, expiration date, which differs from the
        /// declaration order of the properties above.
        /// </summary>
        public HttpHistoricalValueUpdate(string id, Dictionary<string, string> properties, DateTime? expirationDate)
        {
            this.Id = id;
            this.Properties = properties;
            this.ExpirationDate = expirationDate;
        }
    }
}
