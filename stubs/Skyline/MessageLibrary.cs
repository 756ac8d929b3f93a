// Stand-in for the maker's message library: the messages and message objects the tag historian
// reads, builds and publishes, written from its callers.
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.TagIngestion;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace NationalInstruments.Skyline.SkylineMessageLibrary
{
    /// <summary>
    /// The JSON form of message bodies: camel-case names (dictionary keys as they are), enums by
    /// name and read in any case.
    /// </summary>
    public static class JsonUtility
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            Converters = { new StringEnumConverter() },
        };
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    /// <summary>
    /// One section of a service's settings.
    /// </summary>
    public class SectionKeyValues
    {
        public string Section { get; set; }

        public Dictionary<string, string> KeyValues { get; set; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects
{
    public enum DataType
    {
        Unknown,
        Double,
        Int,
        UInt64,
        String,
        Boolean,
        DateTime,
    }

    /// <summary>
    /// How long a tag's values are kept; the names are how tags store it.
    /// </summary>
    public enum RetentionType
    {
        [EnumMember(Value = "NONE")]
        Unspecified,
        [EnumMember(Value = "DURATION")]
        Time,
        [EnumMember(Value = "PERMANENT")]
        Forever,
        [EnumMember(Value = "COUNT")]
        Count,
    }

    public enum SortOrder
    {
        Ascending = 0,
        Descending = 1,
        ASCENDING = Ascending,
        DESCENDING = Descending,
    }

    /// <summary>
    /// An error as carried in a message, with the errors it gathers.
    /// </summary>
    public class ErrorEntry
    {
        public string Name { get; set; }

        public string Message { get; set; }

        public List<string> Args { get; set; }

        public List<ErrorEntry> InnerErrors { get; set; }
    }

    public class HistoricalValue
    {
        public string Id { get; set; }

        public string Path { get; set; }

        public DataType Type { get; set; }

        public string Value { get; set; }

        public DateTime Timestamp { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public DateTime ExpirationDate { get; set; }
    }

    public class HistoricalValueUpdate
    {
        public string Id { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public DateTime? ExpirationDate { get; set; }
    }

    public class HistoricalTagQueryRange
    {
        public string Path { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }

    /// <summary>
    /// One query of an async query request.
    /// </summary>
    public class HistoricalTagQuery
    {
        public List<string> Paths { get; set; }

        public int Skip { get; set; }

        public int Take { get; set; }

        public int Decimation { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public SortOrder SortOrder { get; set; }
    }

    public class HistoricalTagAsyncQueryJob
    {
        public string RequestId { get; set; }

        public HistoricalTagQuery Query { get; set; }

        public bool HasError { get; set; }
    }

    public class TagHistorianValues
    {
        public Dictionary<string, List<HistoricalValue>> Values { get; set; }

        public int TotalCount { get; set; }

        public ErrorEntry Errors { get; set; }

        public List<string> Failed { get; set; }
    }

    public class TagHistorianAsyncValues : TagHistorianValues
    {
        public string RequestId { get; set; }
    }

    public class TagHistorianQueryResponseBody
    {
        public TagHistorianValues TagHistorianValues { get; set; }
    }

    public class TagValue
    {
        public DataType Type { get; set; }

        public string Value { get; set; }
    }

    public class TagValueUpdate
    {
        public TagValue Value { get; set; }

        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// A tag with the values ingested for it.
    /// </summary>
    public class IngestedTagUpdates
    {
        public Tag Tag { get; set; }

        public List<TagValueUpdate> Updates { get; set; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages
{
    /// <summary>
    /// An HTTP request handed on by the web gateway: its message body is the HTTP body.
    /// </summary>
    public class HttpRequest : Message
    {
        public HttpRequest()
        {
        }

        public HttpRequest(MessageHeader header, byte[] body) : base(header, body)
        {
        }

        public string Method { get; set; }

        public string Path { get; set; }

        [JsonProperty("body")]
        public string BodyText { get; set; }

        public List<string> Privileges { get; set; }

        [JsonIgnore]
        public byte[] Body => Encoding.UTF8.GetBytes(BodyText ?? "");

        [JsonIgnore]
        public override byte[] BodyBytes => Body;
    }

    public class HttpResponse : Message
    {
        public HttpResponse(Message request) : base(request)
        {
        }

        public int StatusCode { get; set; }

        public string HttpContentType { get; set; }

        [JsonIgnore]
        public byte[] Body { get; set; }

        [JsonProperty("body")]
        public string BodyText => Body == null ? null : Encoding.UTF8.GetString(Body);
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages
{
    public class TagNewTagsIngestedBroadcast : Message
    {
        public TagNewTagsIngestedBroadcast(MessageHeader header, byte[] body) : base(header, body)
        {
        }

        public List<IngestedTagUpdates> Updates { get; set; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages
{
    public class TagInfoDeletedTagsBroadcast : Message
    {
        public TagInfoDeletedTagsBroadcast(MessageHeader header, byte[] body) : base(header, body)
        {
        }

        public List<string> Tags { get; set; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagHistorianMessages
{
    /// <summary>
    /// A reply that may carry an error.
    /// </summary>
    public abstract class ErrorResponse : Message
    {
        protected ErrorResponse(Message request, Error error) : base(request)
        {
            Error = error;
        }

        public Error Error { get; }
    }

    public class TagHistorianQueryRequest : Message
    {
        public TagHistorianQueryRequest(MessageHeader header, byte[] body) : base(header, body)
        {
        }

        public List<string> Paths { get; set; }

        public int Skip { get; set; }

        public int Take { get; set; }

        public int Decimation { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public SortOrder SortOrder { get; set; }
    }

    public class TagHistorianQueryResponse : Message
    {
        public TagHistorianQueryResponse(Message request, TagHistorianValues values) : base(request)
        {
            TagHistorianValues = values;
        }

        public TagHistorianValues TagHistorianValues { get; }
    }

    public class TagHistorianUpdateValuesRequest : Message
    {
        public TagHistorianUpdateValuesRequest(MessageHeader header, byte[] body) : base(header, body)
        {
        }

        public string Path { get; set; }

        public List<HistoricalValueUpdate> Values { get; set; }
    }

    public class TagHistorianUpdateValuesResponse : ErrorResponse
    {
        public TagHistorianUpdateValuesResponse(Message request, Error error) : base(request, error)
        {
        }

        public TagHistorianUpdateValuesResponse(Message request, ErrorEntry errors) : base(request, null)
        {
            Errors = errors;
        }

        public ErrorEntry Errors { get; }
    }

    public class TagHistorianDeleteValuesByIdRequest : Message
    {
        public TagHistorianDeleteValuesByIdRequest(MessageHeader header, byte[] body) : base(header, body)
        {
        }

        public string Path { get; set; }

        public List<string> Ids { get; set; }
    }

    public class TagHistorianDeleteValuesByIdResponse : ErrorResponse
    {
        public TagHistorianDeleteValuesByIdResponse(Message request, Error error = null) : base(request, error)
        {
        }
    }

    public class TagHistorianDeleteValuesByRangeRequest : Message
    {
        public TagHistorianDeleteValuesByRangeRequest(MessageHeader header, byte[] body) : base(header, body)
        {
        }

        public List<HistoricalTagQueryRange> Ranges { get; set; }
    }

    public class TagHistorianDeleteValuesByRangeResponse : ErrorResponse
    {
        public TagHistorianDeleteValuesByRangeResponse(Message request, Error error = null) : base(request, error)
        {
        }
    }

    public class TagHistorianFlushValuesRequest : Message
    {
    }

    public class TagHistorianFlushValuesResponse : Message
    {
        public TagHistorianFlushValuesResponse(Message request) : base(request)
        {
        }
    }

    public class TagHistorianAsyncQueryRequest : Message
    {
        public TagHistorianAsyncQueryRequest(MessageHeader header, byte[] body) : base(header, body)
        {
        }

        public List<HistoricalTagQuery> Queries { get; set; }
    }

    public class TagHistorianAsyncQueryResponse : Message
    {
        public TagHistorianAsyncQueryResponse(Message request, List<HistoricalTagAsyncQueryJob> jobs) : base(request)
        {
            Jobs = jobs;
        }

        public List<HistoricalTagAsyncQueryJob> Jobs { get; }
    }

    public class TagHistorianAsyncQueryDataRoutedMessage : Message
    {
        public TagHistorianAsyncQueryDataRoutedMessage(Message request, TagHistorianAsyncValues values) : base(request)
        {
            TagHistorianValues = values;
        }

        public TagHistorianAsyncValues TagHistorianValues { get; }
    }

    public class TagHistorianAsyncQueryCompleteRoutedMessage : Message
    {
        public TagHistorianAsyncQueryCompleteRoutedMessage(Message request, List<HistoricalTagAsyncQueryJob> jobs) : base(request)
        {
            Jobs = jobs;
        }

        public List<HistoricalTagAsyncQueryJob> Jobs { get; }
    }

    public class TagHistorianAsyncSubscribeRequest : Message
    {
        public TagHistorianAsyncSubscribeRequest(MessageHeader header, byte[] body) : base(header, body)
        {
        }

        public List<string> SearchPaths { get; set; }
    }

    public class TagHistorianAsyncSubscribeResponse : Message
    {
        public TagHistorianAsyncSubscribeResponse(Message request) : base(request)
        {
        }
    }

    public class TagHistorianAsyncUnsubscribeRequest : Message
    {
        public TagHistorianAsyncUnsubscribeRequest(MessageHeader header, byte[] body) : base(header, body)
        {
        }

        public List<string> SearchPaths { get; set; }
    }

    public class TagHistorianAsyncUnsubscribeResponse : Message
    {
        public TagHistorianAsyncUnsubscribeResponse(Message request) : base(request)
        {
        }
    }

    public class TagHistorianAsyncValuesProcessedRoutedMessage : Message
    {
        public TagHistorianAsyncValuesProcessedRoutedMessage(Message requestor, List<HistoricalValue> values) : base(requestor)
        {
            Values = values;
        }

        public List<HistoricalValue> Values { get; }
    }

    public class TagHistorianValuesProcessedBroadcast : Message
    {
        public TagHistorianValuesProcessedBroadcast(List<HistoricalValue> values)
        {
            Values = values;
        }

        public List<HistoricalValue> Values { get; }
    }
}
