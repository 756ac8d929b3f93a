// Stand-in for the maker's message bus library: the service base class with its work queue,
// messages, errors, logging and settings, written from what the tag historian calls.
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagHistorianMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    /// <summary>
    /// Logs a service's events and errors.
    /// </summary>
    public interface ITraceLogger
    {
        TracePoint MakeTracePoint(string name);

        ITraceLogger MakeChildLogger(string name);

        void Log(TracePoint tracePoint, string message);

        void Error(string message);

        void Error(string format, params object[] args);

        void Error(Error error);
    }
}

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// A named point of the trace log.
    /// </summary>
    public class TracePoint
    {
        public TracePoint(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// Writes every log line and error to standard error, prefixed with the logger's name.
    /// </summary>
    public class TraceLogger : ITraceLogger
    {
        private readonly string _name;

        public TraceLogger(string name)
        {
            _name = name;
        }

        public TracePoint MakeTracePoint(string name)
        {
            return new TracePoint(name);
        }

        public ITraceLogger MakeChildLogger(string name)
        {
            return new TraceLogger(_name + "." + name);
        }

        public void Log(TracePoint tracePoint, string message)
        {
            Console.Error.WriteLine($"[{_name}/{tracePoint.Name}] {message}");
        }

        public void Error(string message)
        {
            Console.Error.WriteLine($"[{_name}] ERROR {message}");
        }

        public void Error(string format, params object[] args)
        {
            Error(string.Format(format, args));
        }

        public void Error(Error error)
        {
            Error(error.ToString());
        }
    }

    /// <summary>
    /// A registered error: its name is "category.name", its message may hold format placeholders.
    /// </summary>
    public class ErrorCode
    {
        private ErrorCode(string name, string message)
        {
            Name = name;
            Message = message;
        }

        public string Name { get; }

        public string Message { get; }

        public static ErrorCode Register(string category, string name, string message)
        {
            return new ErrorCode(category + "." + name, message);
        }
    }

    /// <summary>
    /// An error raised with a code and the arguments of its message.
    /// </summary>
    public class Error
    {
        public Error(ErrorCode code, params object[] args)
        {
            Name = code.Name;
            Args = args.Select(a => Convert.ToString(a)).ToList();
            Info = string.Format(code.Message, args);
        }

        public string Name { get; }

        public string Info { get; }

        public List<string> Args { get; }

        public override string ToString()
        {
            return Name + ": " + Info;
        }
    }

    /// <summary>
    /// Describes a service to its base class.
    /// </summary>
    public class ManagedServiceBuilder
    {
        public ManagedServiceBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public int NumberOfWorkConsumers { get; set; } = 1;
    }

    /// <summary>
    /// The routing and correlation of a message.
    /// </summary>
    public class MessageHeader
    {
        public string MessageName { get; set; }

        public string CorrelationId { get; set; }

        public string ReplyTo { get; set; }
    }

    /// <summary>
    /// A message: a header and a JSON body made of the message's own properties.
    /// </summary>
    public abstract class Message
    {
        /// <summary>
        /// A new message, named after its type.
        /// </summary>
        protected Message()
        {
            Header = new MessageHeader { MessageName = GetType().Name, CorrelationId = Guid.NewGuid().ToString() };
        }

        /// <summary>
        /// A message read from a header and a JSON body.
        /// </summary>
        protected Message(MessageHeader header, byte[] body)
        {
            Header = header;
            if (body != null && body.Length > 0)
            {
                JsonConvert.PopulateObject(Encoding.UTF8.GetString(body), this, JsonUtility.Settings);
            }
        }

        /// <summary>
        /// A reply to a request: it keeps the request's correlation and reply-to.
        /// </summary>
        protected Message(Message request) : this()
        {
            Header.CorrelationId = request.Header.CorrelationId;
            Header.ReplyTo = request.Header.ReplyTo;
        }

        [JsonIgnore]
        public MessageHeader Header { get; set; }

        [JsonIgnore]
        public string ReplyTo => Header.ReplyTo;

        [JsonIgnore]
        public virtual byte[] BodyBytes => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, JsonUtility.Settings));
    }

    /// <summary>
    /// A message as delivered, before it is read as its type.
    /// </summary>
    public class GenericMessage : Message
    {
        private readonly byte[] _body;

        public GenericMessage(MessageHeader header, byte[] body) : base(header, null)
        {
            _body = body;
        }

        public override byte[] BodyBytes => _body;

        public HttpRequest ToHttpRequest() => new HttpRequest(Header, _body);

        public TagNewTagsIngestedBroadcast ToTagNewTagsIngestedBroadcast() => new TagNewTagsIngestedBroadcast(Header, _body);

        public TagInfoDeletedTagsBroadcast ToTagInfoDeletedTagsBroadcast() => new TagInfoDeletedTagsBroadcast(Header, _body);

        public TagHistorianQueryRequest ToTagHistorianQueryRequest() => new TagHistorianQueryRequest(Header, _body);

        public TagHistorianUpdateValuesRequest ToTagHistorianUpdateValuesRequest() => new TagHistorianUpdateValuesRequest(Header, _body);

        public TagHistorianDeleteValuesByIdRequest ToTagHistorianDeleteValuesByIdRequest() => new TagHistorianDeleteValuesByIdRequest(Header, _body);

        public TagHistorianDeleteValuesByRangeRequest ToTagHistorianDeleteValuesByRangeRequest() => new TagHistorianDeleteValuesByRangeRequest(Header, _body);

        public TagHistorianAsyncQueryRequest ToTagHistorianAsyncQueryRequest() => new TagHistorianAsyncQueryRequest(Header, _body);

        public TagHistorianAsyncSubscribeRequest ToTagHistorianAsyncSubscribeRequest() => new TagHistorianAsyncSubscribeRequest(Header, _body);

        public TagHistorianAsyncUnsubscribeRequest ToTagHistorianAsyncUnsubscribeRequest() => new TagHistorianAsyncUnsubscribeRequest(Header, _body);
    }

    /// <summary>
    /// Reads settings sections.
    /// </summary>
    public static class ConfigurationManagerService
    {
        /// <summary>
        /// Reads Config/&lt;service name&gt;.json from the current folder, else from the program's
        /// folder: an object of sections, each an object of string settings.
        /// </summary>
        public static List<SectionKeyValues> ReadSections(string serviceName)
        {
            var file = System.IO.Path.Combine("Config", serviceName + ".json");
            if (!System.IO.File.Exists(file))
            {
                file = System.IO.Path.Combine(AppContext.BaseDirectory, file);
            }
            var sections = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(System.IO.File.ReadAllText(file));
            return sections.Select(s => new SectionKeyValues { Section = s.Key, KeyValues = s.Value }).ToList();
        }

        /// <summary>
        /// The settings of the named section, or null.
        /// </summary>
        public static Dictionary<string, string> GetSection(List<SectionKeyValues> sections, string name)
        {
            return sections?.FirstOrDefault(s => s.Section == name)?.KeyValues;
        }

        public static string GetValue(Dictionary<string, string> section, string key, string defaultValue)
        {
            return section.TryGetValue(key, out var value) ? value : defaultValue;
        }
    }

    /// <summary>
    /// A hosted service: delivered messages are queued and taken by the work consumer threads,
    /// which call the handler registered for the message's name; what the service publishes is
    /// handed to the host through <see cref="Published"/> with its routing.
    /// </summary>
    public abstract class ManagedServiceBase : IDisposable
    {
        private readonly ManagedServiceBuilder _builder;
        private readonly ConcurrentDictionary<string, Action<GenericMessage>> _handlers = new ConcurrentDictionary<string, Action<GenericMessage>>();
        private readonly BlockingCollection<GenericMessage> _work = new BlockingCollection<GenericMessage>();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly List<Thread> _consumers = new List<Thread>();

        /// <param name="builder">The service's name and number of work consumers.</param>
        /// <param name="shutdownEvent">The host's shutdown event: the host sets it, then disposes the service.</param>
        protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent)
        {
            _builder = builder;
            TraceLogger = new TraceLogger(builder.Name);
        }

        /// <summary>
        /// Raised with each published message and its routing: "response", "routed" or "broadcast".
        /// </summary>
        public event Action<Message, string> Published;

        public ITraceLogger TraceLogger { get; }

        /// <summary>
        /// The error the configuration gave, for the host; null when the service runs.
        /// </summary>
        public Error ConfigurationError { get; private set; }

        protected void RegisterWorkSubscriberCallback(Type messageType, Action<GenericMessage> callback)
        {
            _handlers[messageType.Name] = callback;
        }

        /// <summary>
        /// Configures the service from its settings file, then starts the work consumers.
        /// </summary>
        protected void Initialize()
        {
            try
            {
                ConfigurationError = TrySetConfiguration(ConfigurationManagerService.ReadSections(_builder.Name));
            }
            catch (Exception e) when (e is System.IO.IOException || e is JsonException)
            {
                TraceLogger.Error("Unable to read the settings: " + e.Message);
                ConfigurationError = new Error(TagErrorCodes.InvalidConfiguration);
            }
            if (ConfigurationError != null)
            {
                TraceLogger.Error(ConfigurationError);
                return;
            }
            for (var i = 0; i < _builder.NumberOfWorkConsumers; ++i)
            {
                var thread = new Thread(Consume) { Name = _builder.Name + "Consumer" + i };
                _consumers.Add(thread);
                thread.Start();
            }
        }

        protected virtual Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            return null;
        }

        /// <summary>
        /// Queues a message for the consumers; a message with no handler is logged and dropped.
        /// </summary>
        public void Deliver(GenericMessage message)
        {
            if (!_handlers.ContainsKey(message.Header.MessageName ?? ""))
            {
                TraceLogger.Error("No handler for message '{0}'; dropped.", message.Header.MessageName);
                return;
            }
            _work.Add(message);
        }

        private void Consume()
        {
            try
            {
                foreach (var message in _work.GetConsumingEnumerable(_stop.Token))
                {
                    try
                    {
                        _handlers[message.Header.MessageName](message);
                    }
                    catch (Exception e)
                    {
                        TraceLogger.Error("Handling '{0}' failed: {1}", message.Header.MessageName, e);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Sends a response to the request's reply-to.
        /// </summary>
        protected void PublishResponse(Message message)
        {
            Published?.Invoke(message, "response");
        }

        /// <summary>
        /// Sends a message to the requestor's reply-to; when mandatory, a message with no
        /// reply-to is logged as unroutable and not sent.
        /// </summary>
        protected void PublishRoutedMessage(Message message, bool mandatory)
        {
            if (mandatory && string.IsNullOrEmpty(message.ReplyTo))
            {
                TraceLogger.Error("Message '{0}' has no reply-to; not routed.", message.Header.MessageName);
                return;
            }
            Published?.Invoke(message, "routed");
        }

        /// <summary>
        /// Sends a message to everyone.
        /// </summary>
        protected void PublishBroadcast(Message message)
        {
            Published?.Invoke(message, "broadcast");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the work consumers and waits for them.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _stop.Cancel();
                foreach (var thread in _consumers)
                {
                    thread.Join();
                }
                _consumers.Clear();
            }
        }
    }
}
