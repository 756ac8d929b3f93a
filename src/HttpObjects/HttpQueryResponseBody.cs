/*
 * Immutable HTTP result of a query. It holds value lists in a dictionary keyed by string, a total
 * count, one error entry and a list of failed strings.
 */
using System.Collections.Generic;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

namespace NationalInstruments.Skyline.TagHistorian.HttpObjects
{
    public class HttpQueryResponseBody
    {
        public Dictionary<string, List<HttpHistoricalValue>> Values { get; }
        /// <summary>
        /// Stored as given; it is not computed from Values here.
        /// </summary>
        public int TotalCount { get; }
        public ErrorEntry Errors { get; }
        public List<string> Failed { get; }
        
        public HttpQueryResponseBody(Dictionary<string, List<HttpHistoricalValue>> values, int totalCount,
            ErrorEntry errors, List<string> failed)
        {
            Values = values;
            TotalCount = totalCount;
            Errors = errors;
            Failed = failed;
        }
    }
}
