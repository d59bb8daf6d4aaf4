/*
 * Exercises the agent's HTTP and websocket routes through the shared test host: event delivery to
 * a tray pipe and an events socket, stored logs and their trimming, the binary upload stream,
 * extension methods run synchronously, asynchronously or through a ticketed websocket, and several
 * local routes. Tests authorise with tokens from the fixture, Basic or Local by route, and seed or
 * read the agent's SQLite database directly through AppDbContext. Tests that touch the database
 * clean up in finally blocks, because every test in the collection shares one host and one data
 * folder. Small helpers build the upload wire format, poll for delayed results and open authorised
 * websockets.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Timeback.Tests.Agent.Host;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Events;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Timeback.Tests.Agent.Events;

/// <summary>
/// Events, logs, uploads, local routes and extension methods, through the agent's host.
/// </summary>
[Collection(AgentHostCollection.Name)]
public class EventsTests(AgentHostFixture host)
{
    /// <summary>
    /// Each read makes a new source that cancels one minute later, so every await given Timeout
    /// gets its own full minute rather than sharing one deadline.
    /// </summary>
    private static CancellationToken Timeout => new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token;

    [Fact]
    public async Task EventGoesToTheTrayPipeAndTheEventsWebsocket()
    {
        // A process named as the tray app, and its pipe.
        var tray = Path.Combine(Directory.CreateTempSubdirectory().FullName, "HDP for Business Agent");
        // Copying /bin/sleep under the tray app's name gives a real process with that name that
        // just runs for 60 seconds.
        File.Copy("/bin/sleep", tray);
        using var trayProcess = Process.Start(tray, "60");
        using var pipe = new NamedPipeServerStream($"Zenratec.Hdpb.Agent.Wpf:{trayProcess.Id}", PipeDirection.In);
        // Started before any event is posted so the server end is already waiting; it returns
        // everything written once the agent closes its end.
        var trayMessage = Task.Run(async () =>
        {
            await pipe.WaitForConnectionAsync(Timeout);
            return await new StreamReader(pipe).ReadToEndAsync(Timeout);
        });
        using var ws = await ConnectAsync("local/events", JwtRole.Local);
        var client = host.CreateAuthorizedClient();

        // The events socket sends the event as a 4-byte integer, read back below with BitConverter
        // in the machine's byte order.
        var buffer = new byte[4];
        var received = ws.ReceiveAsync(buffer, Timeout);
        HttpResponseMessage response;
        do
        {
            // Until the service holds the new socket, it discards events.
            response = await client.PostAsJsonAsync("events", new { @event = HdpEvent.BackupJobStarted });
        }
        while (await Task.WhenAny(received, Task.Delay(200)) != received);
        // 0x7777 is not a defined HdpEvent value, so the route must reject it with 400 rather than
        // pass it on.
        var undefined = await client.PostAsJsonAsync("events", new { @event = 0x7777 });

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, undefined.StatusCode);
        Assert.Equal(HdpEvent.BackupJobStarted, (HdpEvent)BitConverter.ToInt32(buffer));
        Assert.Equal("{\"header\":\"event\",\"body\":\"12292\"}", await trayMessage);
        trayProcess.Kill();
    }

    [Fact]
    public async Task PostedLogIsListedInUniversalTime()
    {
        // The log routes run with a Registration row in place, since stored log rows carry its
        // InventoryId.
        await WithRegistrationAsync(async () =>
        {
            var content = Guid.NewGuid().ToString();
            var post = await host.CreateAuthorizedClient().PostAsJsonAsync("logs",
                new { time = "2030-01-02T03:04:05+02:00", content, level = 3, category = "job", user = "bob" });
            Assert.Equal(HttpStatusCode.NoContent, post.StatusCode);

            JsonElement[] logs = [];
            // Posting returns before the row is stored, so the list is polled with limit 1 until
            // it holds one entry; the last result stays in logs.
            await WaitUntilAsync(async () => (logs = await GetLogsAsync(1)).Length == 1);
            var log = logs[0];
            Assert.Equal(content, log.GetProperty("content").GetString());
            Assert.Equal("2030-01-02T01:04:05Z", log.GetProperty("time").GetString());
            Assert.Equal("bob", log.GetProperty("user").GetString());
        });
    }

    [Fact]
    public async Task LogsPast1000RowsKeepTheNewest500()
    {
        await WithRegistrationAsync(async () =>
        {
            using (var db = new AppDbContext())
            {
                var inventoryId = db.Registration.Single().InventoryId;
                // 1000 old rows one minute apart, minutes 0 to 999 after 2020-01-01, fill the
                // table exactly to the limit before the new post.
                db.HdpEventLog.AddRange(Enumerable.Range(0, 1000).Select(i => new HdpEventLog
                {
                    Time = new DateTime(2020, 1, 1).AddMinutes(i), Content = "old", Category = "c", UserName = "u", InventoryId = inventoryId,
                }));
                db.SaveChanges();
            }

            await host.CreateAuthorizedClient().PostAsJsonAsync("logs",
                new { time = "2031-01-01T00:00:00Z", content = "new", level = 1, category = "c", user = "u" });

            // A fresh context on each poll reads the table as it is now.
            await WaitUntilAsync(() => Task.FromResult(new AppDbContext().HdpEventLog.Count() == 500));
            using var check = new AppDbContext();
            // 1001 rows trimmed to the newest 500 keep the new row and 499 old ones, minutes 501
            // to 999, so the oldest kept is minute 999 - 498 = 501.
            Assert.Equal(new DateTime(2020, 1, 1).AddMinutes(999 - 498), check.HdpEventLog.Where(x => x.Content == "old").Min(x => x.Time));
            Assert.Contains(check.HdpEventLog, x => x.Content == "new");
        });
    }

    [Fact]
    public async Task UploadReadsTheTaskHeaderAndAnswersItsStatus()
    {
        var uploadPath = Directory.CreateTempSubdirectory().FullName;
        var body = new MemoryStream();
        // The stream starts with the task header; each file then gets its own header followed by
        // one chunk holding all its bytes.
        WriteHeader(body, new { task_id = "task-1", upload_path = uploadPath, chunk_size = 4 });
        foreach (var (name, data) in new[] { ("a.txt", "hello world"), ("sub/b.txt", "abc") })
        {
            WriteHeader(body, new { file_path = name, file_size = data.Length, is_directory = false });
            WriteChunk(body, 0, Encoding.UTF8.GetBytes(data));
        }

        var client = host.CreateAuthorizedClient();
        // Here the task stops at its log-level read from HKLM (UploadTask.CreateLogger), after the header.
        await Assert.ThrowsAnyAsync<Exception>(async () =>
            (await client.PostAsync("upload", new ByteArrayContent(body.ToArray()))).EnsureSuccessStatusCode());
        // The status route still knows task-1 after the failure and names its log file; an unknown
        // task id gives 404.
        var status = await client.GetFromJsonAsync<JsonElement>("upload/task-1/status");

        Assert.EndsWith("task-1.log", status.GetProperty("log_path").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("upload/other/status")).StatusCode);
    }

    [Fact]
    public async Task UploadAfterAFailedUploadDoesNotWaitForIt()
    {
        var body = new MemoryStream();
        WriteHeader(body, new { task_id = "task-2", upload_path = Directory.CreateTempSubdirectory().FullName, chunk_size = 4 });
        var client = host.CreateAuthorizedClient();

        // Each upload fails here at CreateLogger's HKLM read; the next one must still run.
        for (var i = 0; i < 2; i++)
        {
            // WaitAsync turns a request stuck behind the first failed upload into a failure after
            // one minute instead of a hung test.
            var response = await client.PostAsync("upload", new ByteArrayContent(body.ToArray())).WaitAsync(Timeout);
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        }
    }

    [Fact]
    public async Task WriteJobConfigRunsSynchronously()
    {
        // The job config is sent base64 encoded, and the file must hold the decoded text once the
        // 200 response is returned.
        var response = await InvokeAsync("write-job-config",
            new { job_name = "job-1", content = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"a\":1}")) }, timeout: 10);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True((await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
        Assert.Equal("{\"a\":1}", File.ReadAllText(JobConfigPath("job-1")));
    }

    [Fact]
    public async Task UnknownMethodIsBadRequestWithCode1()
    {
        // An unknown name fails before anything runs, with error code 1 in the body.
        var response = await InvokeAsync("no-such-method", new { });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(1, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task AsyncMethodAnswers202AndPostsItsResultToTheCallback()
    {
        // The listener plays the callback endpoint; GetContextAsync starts before the call so the
        // agent's POST is caught.
        var port = FreePort();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        var callback = listener.GetContextAsync();

        // uninstall ends in a Windows error here, so the callback carries success=false.
        var response = await InvokeAsync("uninstall", new { api_url = $"http://127.0.0.1:{port}/result", api_token = "tok" }, async: true);

        // 202 comes back before the method finishes; its result then arrives as a POST carrying
        // api_token as a bearer token.
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        var context = await callback.WaitAsync(Timeout);
        Assert.Equal("Bearer tok", context.Request.Headers["Authorization"]);
        var result = JsonDocument.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync()).RootElement;
        Assert.False(result.GetProperty("success").GetBoolean());
        // Closing the response lets the agent's callback request complete.
        context.Response.Close();
    }

    [Fact]
    public async Task AsyncRequestForAMethodWithoutCallbackIsAFailedResult()
    {
        // write-job-config takes no callback fields, so an async request is answered at once with
        // success false and the file is never written.
        var response = await InvokeAsync("write-job-config", new { job_name = "async-job", content = Convert.ToBase64String("{}"u8.ToArray()) }, async: true);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.False((await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
        Assert.False(File.Exists(JobConfigPath("async-job")));
    }

    [Fact]
    public async Task SyncMethodPastItsTimeoutIs500()
    {
        // The job config file is a FIFO, so writing it blocks until someone reads it.
        var path = JobConfigPath("slow-job");
        // On Linux the backslashes in JobConfigPath are not separators, so its directory is
        // ProgramData itself.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await Process.Start("mkfifo", [path]).WaitForExitAsync();

        // With a one-second timeout the agent answers 500 while its write is still blocked on the
        // FIFO.
        var response = await InvokeAsync("write-job-config", new { job_name = "slow-job", content = Convert.ToBase64String("x"u8.ToArray()) }, timeout: 1);

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        // Opening the FIFO for reading releases the pending write, showing it went on after the
        // timeout and wrote "x".
        Assert.Equal("x", File.ReadAllText(path));
    }

    [Fact]
    public async Task GetJobStatsStreamsWhatItsPipeReceives()
    {
        var jobId = Guid.NewGuid().ToString();
        var args = JsonSerializer.Serialize(new { job_id = jobId, bareos_jobs = new[] { new { bareos_job_name = "b", volumes = Array.Empty<object>() } } });
        // Preparing the call answers 201 with a ticket that the websocket must then present.
        var prepared = await host.CreateAuthorizedClient().PostAsJsonAsync("extension-methods/websocket", new { name = "get-job-stats", args });
        Assert.Equal(HttpStatusCode.Created, prepared.StatusCode);
        var ticket = (await prepared.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ticket_id").GetString()!;

        using var ws = await ConnectAsync("extension-methods/websocket", JwtRole.Basic);
        // The ticket goes as the first text message; the agent then reads job stats from the pipe
        // named after job_id.
        await ws.SendAsync(Encoding.UTF8.GetBytes(ticket), WebSocketMessageType.Text, true, Timeout);
        // The test plays the job's side of the pipe: two lines are written, and leaving the block
        // closes it.
        await using (var pipe = new NamedPipeClientStream(".", "Zenratec.Hdp.TimeBack.JobStats." + jobId, PipeDirection.Out))
        {
            await pipe.ConnectAsync(Timeout);
            await pipe.WriteAsync("{\"job_bytes\":10}\nTermination: OK\n"u8.ToArray(), Timeout);
        }

        var received = new List<string>();
        var buffer = new byte[1024];
        WebSocketReceiveResult result;
        // Each line fits whole in one 1024-byte receive; every message is answered with "ack", and
        // reading stops when the agent closes the socket.
        while ((result = await ws.ReceiveAsync(buffer, Timeout)).MessageType != WebSocketMessageType.Close)
        {
            received.Add(Encoding.UTF8.GetString(buffer, 0, result.Count));
            await ws.SendAsync("ack"u8.ToArray(), WebSocketMessageType.Text, true, Timeout);
        }

        Assert.Equal(["{\"job_bytes\":10}", "Termination: OK"], received);
    }

    [Fact]
    public async Task IpAddressAndTraceRouteTo127001()
    {
        var client = host.CreateAuthorizedClient(JwtRole.Local);

        // noInventory=true asks for the address without inventory data; a loopback destination
        // must report 127.0.0.1.
        var ip = await client.GetFromJsonAsync<JsonElement>("local/ip-address?destination=127.0.0.1&noInventory=true");
        var trace = await client.GetFromJsonAsync<JsonElement>("local/traceroute?destination=127.0.0.1&maxHops=3&timeout=1000");

        Assert.Equal("127.0.0.1", ip.GetProperty("ip_address").GetString());
        // Loopback is reached in one hop, so with maxHops=3 the trace still holds exactly one hop.
        var hop = Assert.Single(trace.GetProperty("hops").EnumerateArray());
        Assert.Equal("127.0.0.1", hop.GetProperty("ip_address").GetString());
    }

    [Fact]
    public async Task HdpBusinessIsStoredOnlyWithHdpInfo()
    {
        var client = host.CreateAuthorizedClient(JwtRole.Local);
        var request = new { url = "https://127.0.0.1:1/hdpb", connection_key = "key-1" };

        // Without an HdpInfo row the route refuses the HDP Business settings with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync("local/hdp-business", request)).StatusCode);
        using var db = new AppDbContext();
        db.HdpInfo.Add(new HdpInfo { Url = "https://127.0.0.1:1", AccessToken = "a", RefreshToken = "r" });
        db.SaveChanges();
        try
        {
            // Once the HdpInfo row exists the same request is stored, and a new context reads back
            // its connection key.
            Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync("local/hdp-business", request)).StatusCode);
            using var check = new AppDbContext();
            Assert.Equal("key-1", check.HdpBusinesses.Single().ConnectionKey);
        }
        finally
        {
            // Both tables are emptied whatever the outcome, so later tests sharing the database
            // start without these rows.
            db.HdpInfo.RemoveRange(db.HdpInfo);
            db.HdpBusinesses.RemoveRange(db.HdpBusinesses);
            db.SaveChanges();
        }
    }

    [Fact]
    public async Task NasDiscoveryEndsInItsRegistryErrorHere()
    {
        // The connect itself must succeed; only the receive afterwards fails, and ThrowsAsync
        // accepts exactly IOException, not a subtype.
        using var ws = await ConnectAsync("local/nas-devices", JwtRole.Local);

        // The NAS finder's LogManager reads HKLM, so the driver fails and the socket is dropped (the agent goes on).
        await Assert.ThrowsAsync<IOException>(() => ws.ReceiveAsync(new byte[1024], Timeout));
    }

    [Fact]
    public async Task ProductIdMustBeAGuid()
    {
        // A product_id that does not parse as a GUID is rejected with 400.
        var response = await host.CreateAuthorizedClient(JwtRole.Local).PostAsJsonAsync("local/product-id", new { product_id = "not-a-guid" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    /// <summary>
    /// args is serialized to a JSON string and sent as one field beside name, timeout and async;
    /// timeout 0 and async false are sent unless given.
    /// </summary>
    private Task<HttpResponseMessage> InvokeAsync(string name, object args, int timeout = 0, bool async = false)
    {
        return host.CreateAuthorizedClient().PostAsJsonAsync("extension-methods",
            new { name, args = JsonSerializer.Serialize(args), timeout, async });
    }

    /// <summary>
    /// On Linux the backslashes are not path separators, so this names one file directly inside
    /// ProgramData, the file the tests expect the agent to write.
    /// </summary>
    private static string JobConfigPath(string job) =>
        Path.Combine(Environment.GetEnvironmentVariable("ProgramData")!, $@"ZENRATEC\HDP\TimeBack\Plugin\Jobs\{job}\job.json");

    private async Task<JsonElement[]> GetLogsAsync(int limit)
    {
        // Listing logs needs a Local token; the entries are the data array of the reply.
        var logs = await host.CreateAuthorizedClient(JwtRole.Local).GetFromJsonAsync<JsonElement>($"local/logs?limit={limit}");
        return logs.GetProperty("data").EnumerateArray().ToArray();
    }

    /// <summary>
    /// Adds a Registration only if none exists and later removes only that one, matched by HdpUuid;
    /// all HdpEventLog rows are cleared afterwards, seeded ones included, even when the test
    /// throws.
    /// </summary>
    private static async Task WithRegistrationAsync(Func<Task> test)
    {
        using var db = new AppDbContext();
        var added = !db.Registration.Any();
        if (added)
        {
            db.Registration.Add(new Registration { HdpUuid = "hdp-events", InventoryId = "inventory-events" });
            db.SaveChanges();
        }

        try
        {
            await test();
        }
        finally
        {
            db.HdpEventLog.RemoveRange(db.HdpEventLog);
            if (added)
            {
                db.Registration.RemoveRange(db.Registration.Where(x => x.HdpUuid == "hdp-events"));
            }

            db.SaveChanges();
        }
    }

    /// <summary>
    /// Checks before the first delay, so a condition that already holds returns at once; otherwise
    /// it retries every 50 ms.
    /// </summary>
    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        while (!await condition())
        {
            await Task.Delay(50, Timeout);
        }
    }

    /// <summary>
    /// The test server's websocket client gets the same bearer header as an authorized HttpClient
    /// of the role, set on its upgrade request.
    /// </summary>
    private async Task<WebSocket> ConnectAsync(string path, string role)
    {
        var wsClient = host.Server.CreateWebSocketClient();
        var authorization = host.CreateAuthorizedClient(role).DefaultRequestHeaders.Authorization!.ToString();
        wsClient.ConfigureRequest = request => request.Headers.Authorization = authorization;
        return await wsClient.ConnectAsync(new Uri("wss://localhost/" + path), Timeout);
    }

    /// <summary>
    /// Frame: 4-byte big-endian length, then the UTF-8 JSON; a 40-byte header is preceded by 00 00
    /// 00 28.
    /// </summary>
    private static void WriteHeader(Stream stream, object header)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(header);
        stream.Write(BigEndian(json.Length));
        stream.Write(json);
    }

    /// <summary>
    /// Frame: 8-byte big-endian offset, 4-byte big-endian length, then the bytes; "hello world" at
    /// offset 0 is eight zero bytes, 00 00 00 0B and 11 data bytes.
    /// </summary>
    private static void WriteChunk(Stream stream, long offset, byte[] data)
    {
        stream.Write(BigEndian(offset));
        stream.Write(BigEndian(data.Length));
        stream.Write(data);
    }

    /// <summary>
    /// The overload follows the argument's type: a long offset gives 8 bytes, an int length gives
    /// 4.
    /// </summary>
    private static byte[] BigEndian(long value)
    {
        var bytes = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(bytes, value);
        return bytes;
    }

    private static byte[] BigEndian(int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }

    /// <summary>
    /// Binding port 0 lets the system pick a free loopback port, released at once for the
    /// HttpListener to take.
    /// </summary>
    private static int FreePort()
    {
        var socket = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }
}
