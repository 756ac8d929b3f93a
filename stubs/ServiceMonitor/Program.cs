// Stand-in for the service monitor: it creates the service that a MEF export offers for the
// option given, and stands in for what surrounds it. The message bus is standard input (one JSON
// message a line) and standard output (one JSON line a published message); the web gateway is an
// HttpListener on 127.0.0.1 whose requests under /nitaghistorian go to the service as HttpRequest
// messages; the tag service stores the tags of each TagNewTagsIngestedBroadcast in Redis before
// it is delivered.
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.TagIngestion;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServiceMonitor
{
    public static class Program
    {
        private const string GatewayAddress = "web-gateway";
        private static readonly object OutputLock = new object();
        private static readonly ConcurrentDictionary<string, TaskCompletionSource<HttpResponse>> PendingHttp = new ConcurrentDictionary<string, TaskCompletionSource<HttpResponse>>();

        /// <summary>
        /// ServiceMonitor OPTION [--port PORT]
        /// </summary>
        public static int Main(string[] args)
        {
            var option = args.FirstOrDefault();
            var portIndex = Array.IndexOf(args, "--port");
            var shutdownEvent = new ManualResetEvent(false);

            var catalog = new AggregateCatalog();
            foreach (var file in System.IO.Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    var assemblyCatalog = new AssemblyCatalog(file);
                    if (assemblyCatalog.Parts.Any())
                    {
                        catalog.Catalogs.Add(assemblyCatalog);
                    }
                }
                catch (Exception e) when (e is BadImageFormatException || e is TypeLoadException || e is System.IO.IOException || e is System.Reflection.ReflectionTypeLoadException)
                {
                    // An assembly whose types cannot be read offers no service.
                }
            }
            var container = new CompositionContainer(catalog);
            container.ComposeExportedValue(shutdownEvent);
            var exports = container.GetExports<ManagedServiceBase, IDictionary<string, object>>().ToList();
            var export = exports.FirstOrDefault(e => Equals(e.Metadata["Option"], option));
            if (export == null)
            {
                Console.Error.WriteLine($"Unknown option '{option}'. Options: {string.Join(", ", exports.Select(e => e.Metadata["Option"]))}");
                return 2;
            }

            var service = export.Value;
            if (service.ConfigurationError != null)
            {
                Console.Error.WriteLine("The service could not be configured: " + service.ConfigurationError);
                service.Dispose();
                return 1;
            }
            var serviceName = (string)export.Metadata["ServiceName"];
            var section = ConfigurationManagerService.GetSection(ConfigurationManagerService.ReadSections(serviceName), serviceName);
            var tags = TagUtility.GetRedisConnection(section).GetDatabase();
            service.Published += Publish;

            if (portIndex >= 0)
            {
                StartGateway(service, int.Parse(args[portIndex + 1]));
            }
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                shutdownEvent.Set();
            };
            new Thread(() => ReadBus(service, tags, shutdownEvent)) { IsBackground = true }.Start();
            Console.Error.WriteLine($"{serviceName} is running; standard input is the message bus.");

            shutdownEvent.WaitOne();
            service.Dispose();
            return 0;
        }

        /// <summary>
        /// Delivers each line of standard input, {"messageName", "replyTo", "correlationId", "body"},
        /// to the service; the end of input shuts it down.
        /// </summary>
        private static void ReadBus(ManagedServiceBase service, IDatabase tags, ManualResetEvent shutdownEvent)
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                try
                {
                    var message = JObject.Parse(line);
                    var header = new MessageHeader
                    {
                        MessageName = (string)message["messageName"],
                        ReplyTo = (string)message["replyTo"],
                        CorrelationId = (string)message["correlationId"] ?? Guid.NewGuid().ToString(),
                    };
                    var body = Encoding.UTF8.GetBytes((message["body"] ?? new JObject()).ToString(Formatting.None));
                    if (header.MessageName == nameof(TagNewTagsIngestedBroadcast))
                    {
                        foreach (var update in new TagNewTagsIngestedBroadcast(header, body).Updates ?? new List<IngestedTagUpdates>())
                        {
                            TagUtility.SaveTag(tags, update.Tag);
                        }
                    }
                    service.Deliver(new GenericMessage(header, body));
                }
                catch (JsonException e)
                {
                    Console.Error.WriteLine("Not a message: " + e.Message);
                }
            }
            shutdownEvent.Set();
        }

        /// <summary>
        /// Writes a published message as a line, or hands an HTTP response to the gateway.
        /// </summary>
        private static void Publish(Message message, string routing)
        {
            if (message is HttpResponse response && PendingHttp.TryRemove(response.Header.CorrelationId ?? "", out var pending))
            {
                pending.SetResult(response);
                return;
            }
            var line = new JObject
            {
                ["messageName"] = message.Header.MessageName,
                ["routing"] = routing,
                ["replyTo"] = message.ReplyTo,
                ["correlationId"] = message.Header.CorrelationId,
                ["body"] = JToken.Parse(Encoding.UTF8.GetString(message.BodyBytes)),
            };
            lock (OutputLock)
            {
                Console.Out.WriteLine(line.ToString(Formatting.None));
                Console.Out.Flush();
            }
        }

        /// <summary>
        /// Answers each request under /nitaghistorian with the service's HttpResponse to it. Every
        /// caller holds the read and write privileges: the gateway stands in for sign-in.
        /// </summary>
        private static void StartGateway(ManagedServiceBase service, int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    _ = Task.Run(() => Serve(service, context));
                }
            });
        }

        private static async Task Serve(ManagedServiceBase service, HttpListenerContext context)
        {
            var httpResponse = context.Response;
            if (!context.Request.RawUrl.StartsWith("/nitaghistorian"))
            {
                httpResponse.StatusCode = 404;
                httpResponse.Close();
                return;
            }
            var request = new HttpRequest
            {
                Method = context.Request.HttpMethod,
                Path = context.Request.RawUrl,
                BodyText = new System.IO.StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd(),
                Privileges = new List<string> { "taghistorian.Read", "taghistorian.Write" },
            };
            request.Header.ReplyTo = GatewayAddress;
            var pending = new TaskCompletionSource<HttpResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            PendingHttp[request.Header.CorrelationId] = pending;
            service.Deliver(new GenericMessage(request.Header, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request, JsonUtility.Settings))));
            if (await Task.WhenAny(pending.Task, Task.Delay(60000)) != pending.Task)
            {
                PendingHttp.TryRemove(request.Header.CorrelationId, out _);
                httpResponse.StatusCode = 504;
                httpResponse.Close();
                return;
            }
            var response = pending.Task.Result;
            httpResponse.StatusCode = response.StatusCode;
            if (response.Body != null)
            {
                httpResponse.ContentType = response.HttpContentType;
                httpResponse.OutputStream.Write(response.Body, 0, response.Body.Length);
            }
            httpResponse.Close();
        }
    }
}
