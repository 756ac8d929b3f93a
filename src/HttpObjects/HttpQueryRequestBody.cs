/*
 * Immutable HTTP body for a historical value query. It holds the paths to read plus an optional
 * time window, paging, decimation, sort order and response format, all set once in the
 * constructor.
 */
using System;
using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using NationalInstruments.Skyline.TagIngestion;

namespace NationalInstruments.Skyline.TagHistorian.HttpObjects
{
    public class HttpQueryRequestBody
    {  
        public string[] Paths { get; }
        /// <summary>
        /// Every option other than Paths is nullable, so a caller can leave it absent; what null
        /// means is decided by the code that runs the query.
        /// </summary>
        public DateTime? StartTime { get; }
        public DateTime? EndTime { get; }
        public int? Skip { get; }
        public int? Take { get; }
        public int? Decimation { get; }
        public SortOrder? SortOrder { get; }
        public ResponseFormat? ResponseFormat { get; }
        
        public HttpQueryRequestBody(string[] paths, DateTime? startTime, DateTime? endTime, int? skip, int? take, int? decimation, 
            SortOrder? sortOrder, ResponseFormat? responseFormat) 
        {
            Paths = paths;
            StartTime = startTime;
            EndTime = endTime;
            Skip = skip;
            Take = take;
            Decimation = decimation;
            this.SortOrder = sortOrder;
            ResponseFormat = responseFormat;
        }
    }
}
