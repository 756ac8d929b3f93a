/*
 * Result of a multi-value update, listing the update requests that failed alongside one error
 * entry. Both properties stay settable after construction.
 */
using System.Collections.Generic;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.TagHistorian.DataObjects;

namespace NationalInstruments.Skyline.TagHistorian.HttpObjects
{
    public class HttpUpdateValuesResponseBody
    {
        public List<HttpHistoricalValueUpdate> Failed { get; set; }

        public ErrorEntry Error { get; set; }

        public HttpUpdateValuesResponseBody(List<HttpHistoricalValueUpdate> failed, ErrorEntry errorEntry)
        {
            Failed = failed;
            Error = errorEntry;
        }
    }
}
