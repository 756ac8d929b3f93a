/*
 * Carries a partial update for one stored historical value: its id, an optional new expiration
 * date and a properties dictionary. It converts between the message-library update and the HTTP
 * update shapes. Either constructor copies the three fields as references, and
 * ToHttpHistoricalValueUpdate hands them back in the HTTP type's argument order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.TagHistorian.HttpObjects;

namespace NationalInstruments.Skyline.TagHistorian.DataObjects
{
    /// <summary>
    /// This model is used to decouple the transport process from the database modelling process
    /// of a historical value update.
    /// </summary>
    public class HistoricalValueUpdateModel
    {
        public string Id { get; set; }

        /// <summary>
        /// Nullable so an update can carry no expiration date; null passes through both
        /// constructors and the conversion unchanged.
        /// </summary>
        public DateTime? ExpirationDate { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public HistoricalValueUpdateModel(HistoricalValueUpdate historicalValueUpdate)
        {
            this.Id = historicalValueUpdate.Id;
            this.ExpirationDate = historicalValueUpdate.ExpirationDate;
            this.Properties = historicalValueUpdate.Properties;
        }

        public HistoricalValueUpdateModel(HttpHistoricalValueUpdate httpHistoricalValueUpdate)
        {
            this.Id = httpHistoricalValueUpdate.Id;
            this.ExpirationDate = httpHistoricalValueUpdate.ExpirationDate;
            this.Properties = httpHistoricalValueUpdate.Properties;
        }

        public HttpHistoricalValueUpdate ToHttpHistoricalValueUpdate()
        {
            return new HttpHistoricalValueUpdate(this.Id, this.Properties, this.ExpirationDate);
        }
    }
}
