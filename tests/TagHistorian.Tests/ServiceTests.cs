/*
 * End-to-end tests that drive a running tag historian service over its message bus and check the
 * stored and returned values. HTTP jobs go in as HttpRequest messages, and the tests read status
 * code, content type and body from the answer. The tests share one service through the xUnit
 * "service" collection, so each test class instance builds a random path prefix that keeps its
 * tags apart from other tests. Values are first written with the fixture's Ingest, then read back
 * through Values or through bus requests, and the asserts pin down retention, paging, decimation,
 * updates, deletes, async replies, discovery and database failures. The last tests start their own
 * processes with a changed copy of Config/TagHistorian.json.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NationalInstruments.Skyline.TagHistorian.Tests
{
    /// <summary>
    /// One test a job, through the bus of the running service; HTTP jobs go in as HttpRequest
    /// messages, as the gateway sends them.
    /// </summary>
    [Collection("service")]
    public class ServiceTests
    {
        private readonly ServiceFixture _service;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own eight hex digit
        /// prefix and never sees tags written by another test on the shared service.
        /// </summary>
        private readonly string _prefix = "job" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".";

        public ServiceTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// HTTP answers carry their payload as a JSON string in "body", so it is parsed a second
        /// time before fields are read.
        /// </summary>
        private static JToken Json(JObject httpResponse)
        {
            return JToken.Parse((string)httpResponse["body"]);
        }

        private string[] Ids(string path)
        {
            // Each stored value has an "id"; the update and delete tests read these ids so they
            // can address single values by id.
            return _service.Values(path).Select(v => (string)v["id"]).ToArray();
        }

        [Fact]
        public void IngestedValuesAreStoredByRetentionAndAnnounced()
        {
            var (time, forever, count, none) = (_prefix + "time", _prefix + "forever", _prefix + "count", _prefix + "none");

            // Two values per path with the four retention kinds; the COUNT tag gets the setting
            // "100" as its third tuple item, and the others pass null.
            _service.Ingest(2, (time, "DURATION", null), (forever, "PERMANENT", null), (count, "COUNT", "100"), (none, "NONE", null));

            Assert.Equal(new[] { "0", "1" }, _service.Values(forever).Select(v => (string)v["value"]));
            // PERMANENT values expire at DateTime.MaxValue, so only the year is compared.
            Assert.Equal(DateTime.MaxValue.Year, ((DateTime)_service.Values(forever)[0]["expirationDate"]).Year);
            // The second COUNT value is expected to carry DateTime.MinValue as its expiration
            // date.
            Assert.Equal(DateTime.MinValue, (DateTime)_service.Values(count)[1]["expirationDate"]);
            // DURATION values are expected to expire about thirty days from now; the one-day
            // margin either side absorbs clock and run time.
            Assert.InRange((DateTime)_service.Values(time)[0]["expirationDate"], DateTime.UtcNow.AddDays(29), DateTime.UtcNow.AddDays(31));
            // Values of a NONE tag are announced but not stored, so reading it back gives nothing.
            Assert.Empty(_service.Values(none));
        }

        [Fact]
        public void FlushAnswersByBusAndByHttp()
        {
            // The bus reply names itself with a Response message name, while the HTTP route
            // answers with status 200.
            Assert.Equal("TagHistorianFlushValuesResponse", (string)_service.Request("TagHistorianFlushValuesRequest", new { })["messageName"]);
            Assert.Equal(200, (int)_service.Http("POST", "v1/tags/flush-values")["statusCode"]);
        }

        [Fact]
        public void QueryByBusAndHttpPagesSortsDecimatesAndRejectsAnEmptyBody()
        {
            var path = _prefix + "q";
            _service.Ingest(6, (path, "PERMANENT", null));

            // With six values 0 to 5, the window T0 to T0+4 holds five of them, 0 to 4; sorted
            // descending that is 4,3,2,1,0, and skip 1 with take 2 leaves 3 and 2.
            var bus = _service.Request("TagHistorianQueryRequest", new { paths = new[] { path }, skip = 1, take = 2, startTime = ServiceFixture.T0, endTime = ServiceFixture.T0.AddSeconds(4), sortOrder = "DESCENDING" });
            var values = bus["body"]["tagHistorianValues"];
            Assert.Equal(new[] { "3", "2" }, values["values"][path].Select(v => (string)v["value"]));
            // totalCount counts the values in the time window before skip and take, so it is 5 and
            // not 2.
            Assert.Equal(5, (int)values["totalCount"]);

            var decimated = _service.Request("TagHistorianQueryRequest", new { paths = new[] { path }, take = 1000, decimation = 3, startTime = DateTime.MinValue, endTime = DateTime.MaxValue });
            // Asking for decimation 3 over all six values is expected to give 0, 2 and 4.
            Assert.Equal(new[] { "0", "2", "4" }, decimated["body"]["tagHistorianValues"]["values"][path].Select(v => (string)v["value"]));

            // The HTTP body leaves out the time range and take, uses "Ascending" in mixed case,
            // and skips 4 of the six values, which leaves 4 and 5.
            var http = _service.Http("POST", "v1/tags/query-history", new { paths = new[] { path }, skip = 4, sortOrder = "Ascending" });
            Assert.Equal(200, (int)http["statusCode"]);
            Assert.Equal(new[] { "4", "5" }, Json(http)["values"][path].Select(v => (string)v["value"]));
            Assert.Equal(6, (int)Json(http)["totalCount"]);

            // An empty body is rejected with 400 and the MalformedJsonRequestBody error, not read
            // as a query with defaults.
            var empty = _service.Http("POST", "v1/tags/query-history", "");
            Assert.Equal(400, (int)empty["statusCode"]);
            Assert.Equal("WebServices.MalformedJsonRequestBody", (string)Json(empty)["error"]["name"]);
        }

        [Fact]
        public void QueryAsCsvGivesAHeaderAndOneRowPerValue()
        {
            var path = _prefix + "csv";
            _service.Ingest(2, (path, "PERMANENT", null));

            var csv = _service.Http("POST", "v1/tags/query-history", new { paths = new[] { path }, responseFormat = "CSV" });

            Assert.Equal("text/csv", (string)csv["httpContentType"]);
            // The CSV body has a header row, then one row per value in time order with path, type
            // "Int", timestamp and value, with rows separated by CRLF.
            Assert.Equal(new[] { "Path,Type,Timestamp,Value", path + ",Int,06/01/2026 12:00:00 AM,0", path + ",Int,06/01/2026 12:00:01 AM,1" },
                ((string)csv["body"]).Split("\r\n"));
        }

        [Fact]
        public void GetOneValueById()
        {
            var path = _prefix + "get";
            _service.Ingest(2, (path, "PERMANENT", null));
            // The id of the second value, so the answer must be the value "1" alone with a
            // totalCount of 1.
            var id = Ids(path)[1];

            var response = _service.Http("GET", $"v1/tags/history/{path}/values/{id}");

            var values = Json(response)["tagHistorianValues"];
            Assert.Equal("1", (string)values["values"][path].Single()["value"]);
            Assert.Equal(1, (int)values["totalCount"]);
        }

        [Fact]
        public void UpdateValuesByBusPostAndPatchChangesPropertiesAndExpiration()
        {
            var path = _prefix + "upd";
            _service.Ingest(3, (path, "PERMANENT", null));
            var ids = Ids(path);
            var expiration = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);

            // Bus update of the first value sets a property and an expiration date; a null
            // "errors" field means success.
            var bus = _service.Request("TagHistorianUpdateValuesRequest", new { path, values = new[] { new { id = ids[0], properties = new { unit = "K" }, expirationDate = expiration } } });
            Assert.Equal(JTokenType.Null, bus["body"]["errors"].Type);
            // Property keys with a dot or a leading dollar sign are expected to be stored and read
            // back unchanged.
            Assert.Equal(200, (int)_service.Http("POST", $"v1/tags/history/{path}/update-values", new { values = new[] { new { id = ids[1], properties = new JObject { ["a.b"] = "1", ["$c"] = "2" } } } })["statusCode"]);
            // The PATCH body names a different id, and the assertions further down expect the
            // change on the value named in the route, ids[2].
            Assert.Equal(200, (int)_service.Http("PATCH", $"v1/tags/history/{path}/values/{ids[2]}", new { value = new { id = "other", properties = new { p = "x" } } })["statusCode"]);
            // A route id that is not a valid id is rejected with 400 before any update.
            Assert.Equal(400, (int)_service.Http("PATCH", $"v1/tags/history/{path}/values/not-an-id", new { value = new { properties = new { p = "y" } } })["statusCode"]);

            var values = _service.Values(path);
            Assert.Equal("K", (string)values[0]["properties"]["unit"]);
            Assert.Equal(expiration, (DateTime)values[0]["expirationDate"]);
            Assert.Equal("2", (string)values[1]["properties"]["$c"]);
            Assert.Equal("1", (string)values[1]["properties"]["a.b"]);
            Assert.Equal("x", (string)values[2]["properties"]["p"]);
        }

        [Fact]
        public void DeleteByIdByBusPostAndDeleteAndRejectAMalformedId()
        {
            var path = _prefix + "del";
            _service.Ingest(4, (path, "PERMANENT", null));
            var ids = Ids(path);

            // Three routes each delete one value: bus by id, POST with a list of ids, and DELETE
            // on the value route.
            Assert.Equal(JTokenType.Null, _service.Request("TagHistorianDeleteValuesByIdRequest", new { path, ids = new[] { ids[0] } })["body"]["error"].Type);
            Assert.Equal(200, (int)_service.Http("POST", $"v1/tags/history/{path}/delete-values-by-id", new { ids = new[] { ids[1] } })["statusCode"]);
            Assert.Equal(200, (int)_service.Http("DELETE", $"v1/tags/history/{path}/values/{ids[2]}")["statusCode"]);
            // A malformed id gives 400 with TagHistorian.InvalidId, and after all four calls only
            // the fourth value is left.
            var malformed = _service.Http("DELETE", $"v1/tags/history/{path}/values/not-an-id");

            Assert.Equal(400, (int)malformed["statusCode"]);
            Assert.Equal("TagHistorian.InvalidId", (string)Json(malformed)["error"]["name"]);
            Assert.Equal(new[] { ids[3] }, Ids(path));
        }

        [Fact]
        public void DeleteByRangeByBusAndHttp()
        {
            var path = _prefix + "range";
            _service.Ingest(5, (path, "PERMANENT", null));

            // Values 0 to 4 sit at T0 to T0+4 seconds. The bus range T0 to T0+2 and the HTTP range
            // T0+3 to T0+4 leave 2 and 4, so each range keeps the value at its end time.
            _service.Request("TagHistorianDeleteValuesByRangeRequest", new { ranges = new[] { new { path, startTime = ServiceFixture.T0, endTime = ServiceFixture.T0.AddSeconds(2) } } });
            Assert.Equal(200, (int)_service.Http("POST", "v1/tags/delete-values-by-range", new { ranges = new[] { new { path, startTime = ServiceFixture.T0.AddSeconds(3), endTime = ServiceFixture.T0.AddSeconds(4) } } })["statusCode"]);

            Assert.Equal(new[] { "2", "4" }, _service.Values(path).Select(v => (string)v["value"]));
        }

        [Fact]
        public void DeletedTagsLoseTheirHistory()
        {
            var (gone, kept) = (_prefix + "gone", _prefix + "kept");
            _service.Ingest(2, (gone, "PERMANENT", null), (kept, "PERMANENT", null));

            // The deleted-tags broadcast is only sent and gets no reply, so the loop below polls
            // for up to about five seconds, 50 times 100 ms, until the history of the deleted tag
            // is gone.
            _service.Send("TagInfoDeletedTagsBroadcast", new { tags = new[] { gone } });

            for (var i = 0; i < 50 && _service.Values(gone).Any(); ++i)
            {
                Thread.Sleep(100);
            }
            Assert.Empty(_service.Values(gone));
            Assert.Equal(2, _service.Values(kept).Count);
        }

        [Fact]
        public void AsyncQueryAnswersJobIdsThenDataThenCompletion()
        {
            var (a, b) = (_prefix + "a", _prefix + "b");
            _service.Ingest(3, (a, "PERMANENT", null), (b, "PERMANENT", null));
            var correlationId = Guid.NewGuid().ToString();
            // Mark records where the message log stands, so Since and WaitFor later look only at
            // messages that came after this send.
            var mark = _service.Mark;

            // Two queries, one per path, each taking two of the three values; replies go to
            // "async-client" under the given correlation id.
            _service.Send("TagHistorianAsyncQueryRequest", new
            {
                queries = new[] { new[] { a }, new[] { b } }.Select(paths => new { paths, take = 2, startTime = DateTime.MinValue, endTime = DateTime.MaxValue }),
            }, correlationId, "async-client");

            Assert.NotNull(_service.WaitFor(m => (string)m["messageName"] == "TagHistorianAsyncQueryCompleteRoutedMessage" && (string)m["correlationId"] == correlationId, mark));
            var messages = _service.Since(mark).Where(m => (string)m["correlationId"] == correlationId).ToList();
            // The expected order is one response listing job ids, then one data message per query,
            // then a single completion message.
            Assert.Equal(new[] { "TagHistorianAsyncQueryResponse", "TagHistorianAsyncQueryDataRoutedMessage", "TagHistorianAsyncQueryDataRoutedMessage", "TagHistorianAsyncQueryCompleteRoutedMessage" },
                messages.Select(m => (string)m["messageName"]));
            Assert.All(messages, m => Assert.Equal("async-client", (string)m["replyTo"]));
            var jobIds = messages[0]["body"]["jobs"].Select(j => (string)j["requestId"]).ToList();
            // The data messages carry the request ids from the first response, in the same order
            // as the queries.
            Assert.Equal(jobIds, messages.Skip(1).Take(2).Select(m => (string)m["body"]["tagHistorianValues"]["requestId"]));
            Assert.Equal(new[] { "0", "1" }, messages[2]["body"]["tagHistorianValues"]["values"][b].Select(v => (string)v["value"]));
            // take 2 limits the values returned, but totalCount still reports all three values of
            // the path.
            Assert.Equal(3, (int)messages[2]["body"]["tagHistorianValues"]["totalCount"]);
        }

        [Fact]
        public void SubscribersGetValuesOfMatchingPathsUntilTheyUnsubscribe()
        {
            var subscriber = "subscriber-" + _prefix;
            var (matching, other) = (_prefix + "sub.x", _prefix + "other");
            var correlationId = Guid.NewGuid().ToString();
            // The search path ends in "?", which is expected to match "sub.x" under this prefix
            // and not the "other" path.
            _service.Send("TagHistorianAsyncSubscribeRequest", new { searchPaths = new[] { _prefix + "sub.?" } }, correlationId, subscriber);
            Assert.NotNull(_service.WaitFor(m => (string)m["correlationId"] == correlationId));
            // Collects, without duplicates, the paths in processed-value messages routed to this
            // subscriber after the given mark.
            Func<int, string[]> received = mark => _service.Since(mark)
                .Where(m => (string)m["messageName"] == "TagHistorianAsyncValuesProcessedRoutedMessage" && (string)m["replyTo"] == subscriber)
                .SelectMany(m => m["body"]["values"].Select(v => (string)v["path"])).Distinct().ToArray();

            var mark = _service.Mark;
            _service.Ingest(1, (matching, "PERMANENT", null), (other, "PERMANENT", null));
            Assert.Equal(new[] { matching }, received(mark));

            correlationId = Guid.NewGuid().ToString();
            // Unsubscribing with "***" is expected to drop this subscriber's search paths, so
            // later ingests send it nothing.
            _service.Send("TagHistorianAsyncUnsubscribeRequest", new { searchPaths = new[] { "***" } }, correlationId, subscriber);
            Assert.NotNull(_service.WaitFor(m => (string)m["correlationId"] == correlationId));
            mark = _service.Mark;
            _service.Ingest(1, (matching, "PERMANENT", null));
            Assert.Empty(received(mark));
        }

        [Fact]
        public void DiscoveryListsOperationsByPrivilege()
        {
            // With only the taghistorian.Read privilege the root discovery marks query as
            // available and delete as unavailable; the default call below sees modify as
            // available.
            var root = _service.Http("GET", "", null, "taghistorian.Read");
            var operations = Json(root)["versionDictionary"]["v1"]["operations"];
            Assert.True((bool)operations["queryHistoricalTagValues"]["available"]);
            Assert.False((bool)operations["deleteHistoricalTagValues"]["available"]);

            var v1 = Json(_service.Http("GET", "v1"))["operations"];
            Assert.True((bool)v1["modifyHistoricalTagValues"]["available"]);
            // Only version v1 is served, so "v2" gives 404.
            Assert.Equal(404, (int)_service.Http("GET", "v2")["statusCode"]);
        }

        [Fact]
        public void AgingTrimsCountTagsToTheNewestValues()
        {
            var path = _prefix + "aged";
            // A COUNT tag kept to two values gets five, so aging must keep the newest two, 3 and
            // 4.
            _service.Ingest(5, (path, "COUNT", "2"));

            for (var i = 0; i < 50 && _service.Values(path).Count > 2; ++i)
            {
                // Each pass sends a flush and waits, up to about five seconds in all, until aging
                // has cut the tag back to two values.
                _service.Request("TagHistorianFlushValuesRequest", new { });
                Thread.Sleep(100);
            }

            Assert.Equal(new[] { "3", "4" }, _service.Values(path).Select(v => (string)v["value"]));
        }

        /// <summary>
        /// The Config/TagHistorian.json that the tests run with.
        /// </summary>
        private static JObject Settings()
        {
            // Reads the settings file copied into the test output folder under Config.
            return JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Config", "TagHistorian.json")));
        }

        /// <summary>
        /// A working directory whose Config/TagHistorian.json has the given setting changed.
        /// </summary>
        private static string ConfigFolder(string key, string value)
        {
            // Each call creates a new temporary folder, so processes started from it read their
            // own changed copy of the settings.
            var folder = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(folder, "Config"));
            var settings = Settings();
            // Setting keys hold dots, such as "Mongo.Password", so they are set as one flat key
            // under "TagHistorian" and not as nested objects.
            settings["TagHistorian"][key] = value;
            File.WriteAllText(Path.Combine(folder, "Config", "TagHistorian.json"), settings.ToString());
            return folder;
        }

        [Fact]
        public void AWrongMongoPasswordStopsTheProgram()
        {
            using var process = ServiceFixture.StartServiceMonitor(ConfigFolder("Mongo.Password", "wrong"));
            // Reading stderr starts before the wait, so the child does not stall on a full pipe
            // while the test waits for it to exit.
            var errors = process.StandardError.ReadToEndAsync();
            Assert.True(process.WaitForExit(60000));

            // A wrong password is expected to end the program within 60 seconds with exit code 1
            // and TagHistorian.InvalidConfiguration on stderr.
            Assert.Equal(1, process.ExitCode);
            Assert.Contains("TagHistorian.InvalidConfiguration", errors.Result);
        }

        /// <summary>
        /// The MongoDB stand-in on the given port, once it accepts connections.
        /// </summary>
        private static Process StartMongod(int port, string password)
        {
            // Runs mongod.py under python3 with port, the configured user and the given password
            // as arguments.
            var info = new ProcessStartInfo("/usr/bin/python3");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "mongod.py"));
            info.ArgumentList.Add(port.ToString());
            info.ArgumentList.Add((string)Settings()["TagHistorian"]["Mongo.User"]);
            info.ArgumentList.Add(password);
            var process = Process.Start(info);
            // Polls for up to about ten seconds, 100 tries 100 ms apart, and returns as soon as a
            // TCP connection to the port succeeds; otherwise it throws TimeoutException.
            for (var i = 0; i < 100; ++i)
            {
                try
                {
                    using (new TcpClient("localhost", port))
                    {
                        return process;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("The MongoDB stand-in did not start.");
        }

        [Fact]
        public void ADatabaseThatStartsRefusingGivesDatabaseErrorsAndTheServiceGoesOn()
        {
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for the database process to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var mongod = StartMongod(port, (string)Settings()["TagHistorian"]["Mongo.Password"]);
            try
            {
                // A separate service instance pointed at that port, so the failing database
                // affects no other test.
                using var service = new ServiceFixture(ConfigFolder("Mongo.Port", port.ToString()));
                var path = _prefix + "refused";
                service.Ingest(1, (path, "PERMANENT", null));

                // The database comes back with another password, so every operation fails.
                mongod.Kill();
                mongod.WaitForExit();
                // The restarted database requires a different password, so the service's
                // credentials no longer work.
                mongod = StartMongod(port, "changed");

                // The indexing and aging threads outlive the failed writes: the flush is answered.
                service.Ingest(1, (path, "PERMANENT", null));
                var values = service.Request("TagHistorianQueryRequest", new { paths = new[] { path }, take = 10, startTime = DateTime.MinValue, endTime = DateTime.MaxValue })["body"]["tagHistorianValues"];

                // The query still answers, reporting a TagHistorian.DatabaseError inner error and
                // listing the path under "failed".
                Assert.Equal("TagHistorian.DatabaseError", (string)values["errors"]["innerErrors"][0]["name"]);
                Assert.Equal(new[] { path }, values["failed"].Select(f => (string)f));
            }
            finally
            {
                // Runs even when an assertion fails, so the database process started last does not
                // outlive the test.
                mongod.Kill();
            }
        }
    }
}
