using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NationalInstruments.Skyline.TagHistorian.Tests
{
    /// <summary>
    /// The service as the README starts it: the ServiceMonitor program with -thist, talked to
    /// through its message bus (standard input and output).
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public static readonly DateTime T0 = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly Process _process;
        private readonly List<JObject> _published = new List<JObject>();

        public ServiceFixture() : this(AppContext.BaseDirectory)
        {
        }

        /// <summary>
        /// The service with the settings of the Config folder in the given working directory.
        /// </summary>
        internal ServiceFixture(string workingDirectory)
        {
            _process = StartServiceMonitor(workingDirectory);
            _process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    lock (_published)
                    {
                        _published.Add(JObject.Parse(e.Data));
                        Monitor.PulseAll(_published);
                    }
                }
            };
            _process.ErrorDataReceived += (sender, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public static Process StartServiceMonitor(string workingDirectory)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ServiceMonitor.dll"));
            info.ArgumentList.Add("-thist");
            return Process.Start(info);
        }

        /// <summary>
        /// How many messages have been published so far.
        /// </summary>
        public int Mark
        {
            get
            {
                lock (_published)
                {
                    return _published.Count;
                }
            }
        }

        public List<JObject> Since(int mark)
        {
            lock (_published)
            {
                return _published.Skip(mark).ToList();
            }
        }

        public void Send(string messageName, object body, string correlationId = null, string replyTo = "tests")
        {
            lock (_process)
            {
                _process.StandardInput.WriteLine(JsonConvert.SerializeObject(new { messageName, replyTo, correlationId, body }));
                _process.StandardInput.Flush();
            }
        }

        /// <summary>
        /// The first message published since the mark that matches, or null after the timeout.
        /// </summary>
        public JObject WaitFor(Func<JObject, bool> match, int mark = 0, double seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (_published)
            {
                while (true)
                {
                    var found = _published.Skip(mark).FirstOrDefault(match);
                    var left = deadline - DateTime.UtcNow;
                    if (found != null || left <= TimeSpan.Zero)
                    {
                        return found;
                    }
                    Monitor.Wait(_published, left);
                }
            }
        }

        /// <summary>
        /// Sends a request and returns the response to it.
        /// </summary>
        public JObject Request(string messageName, object body)
        {
            var correlationId = Guid.NewGuid().ToString();
            Send(messageName, body, correlationId);
            var response = WaitFor(m => (string)m["correlationId"] == correlationId && (string)m["routing"] == "response");
            Assert.NotNull(response);
            return response;
        }

        /// <summary>
        /// Sends an HttpRequest message as the gateway does, by default with read and write rights,
        /// and returns the HttpResponse body: statusCode, httpContentType and body.
        /// </summary>
        public JObject Http(string method, string path, object body = null, params string[] privileges)
        {
            var text = body as string ?? (body == null ? "" : JsonConvert.SerializeObject(body));
            privileges = privileges.Length > 0 ? privileges : new[] { "taghistorian.Read", "taghistorian.Write" };
            return (JObject)Request("HttpRequest", new { method, path = "/nitaghistorian/" + path, body = text, privileges })["body"];
        }

        /// <summary>
        /// Ingests values 0, 1, ... one second apart from T0 for each tag, named by path and
        /// retention, then flushes until every value of the tags kept in history has been stored.
        /// </summary>
        public void Ingest(int count, params (string Path, string Retention, string MaxCount)[] tags)
        {
            var mark = Mark;
            Send("TagNewTagsIngestedBroadcast", new
            {
                updates = tags.Select(t => new
                {
                    tag = new { path = t.Path, properties = new Dictionary<string, string> { ["nitagRetention"] = t.Retention, ["nitagMaxHistoryCount"] = t.MaxCount } },
                    updates = Enumerable.Range(0, count).Select(i => new { value = new { type = "Int", value = i.ToString() }, timestamp = T0.AddSeconds(i) }),
                }),
            });
            // A flush can take the buffer while a message's values are still being added.
            var stored = tags.Where(t => t.Retention != "NONE").Select(t => t.Path).ToList();
            Func<bool> done = () => stored.All(p => ProcessedPaths(mark).Count(x => x == p) >= count);
            for (var i = 0; i < 30 && !done(); ++i)
            {
                Request("TagHistorianFlushValuesRequest", new { });
                WaitFor(m => done(), mark, 1);
            }
            Assert.True(done());
        }

        private IEnumerable<string> ProcessedPaths(int mark)
        {
            return Since(mark).Where(m => (string)m["messageName"] == "TagHistorianValuesProcessedBroadcast")
                .SelectMany(m => m["body"]["values"].Select(v => (string)v["path"]));
        }

        /// <summary>
        /// The stored values of a path over all time, in ascending order, by bus query.
        /// </summary>
        public JArray Values(string path)
        {
            var response = Request("TagHistorianQueryRequest", new { paths = new[] { path }, take = 1000, startTime = DateTime.MinValue, endTime = DateTime.MaxValue });
            return (JArray)response["body"]["tagHistorianValues"]["values"][path];
        }

        public void Dispose()
        {
            _process.StandardInput.Close();
            if (!_process.WaitForExit(30000))
            {
                _process.Kill();
            }
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
