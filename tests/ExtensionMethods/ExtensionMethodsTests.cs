/*
 * Calls extension methods by name through Methods and WebsocketMethods, passing JSON arguments the
 * way a caller would. ProgramData makes sure the ProgramData variable points at a folder, because
 * the methods write under it. The job-stats tests start get-job-stats, connect to its named pipe
 * as a writer, and read what its IDataReceiver returns through Receive.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Zenratec.Hdp.Timeback.ExtensionMethods;

namespace Timeback.Tests.ExtensionMethods;

public class ExtensionMethodsTests
{
    private static string ProgramData()
    {
        // When the variable is unset, a temp folder is created and stored once per process. Later
        // calls reuse it, so tests share the same folder.
        var programData = Environment.GetEnvironmentVariable("ProgramData");
        if (programData == null)
        {
            programData = Directory.CreateTempSubdirectory("timeback-ext-").FullName;
            Environment.SetEnvironmentVariable("ProgramData", programData);
        }
        return programData;
    }

    [Fact]
    public void WriteJobConfigWritesOnlyInsideTheJobsFolder()
    {
        var programData = ProgramData();
        var method = Methods.GetMethod("write-job-config");
        // The job content is sent base64-encoded and written out as its decoded text.
        var content = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"a\":1}"));
        // A successful write returns null and leaves the decoded JSON in the job's job.json under
        // the plugin jobs folder.
        Assert.Null(method.Invoke(JsonSerializer.Serialize(new { job_name = "job1", content })));
        Assert.Equal("{\"a\":1}", File.ReadAllText(Path.Combine(programData, @"ZENRATEC\HDP\TimeBack\Plugin\Jobs\job1\job.json")));

        // A job name that climbs out with .. is refused with InvocationException, and no job.json
        // appears outside the jobs folder.
        Assert.Throws<InvocationException>(() => method.Invoke(JsonSerializer.Serialize(new { job_name = "/../job2", content })));
        Assert.False(File.Exists(Path.Combine(programData, @"job2\job.json")));
    }

    private static (IDataReceiver Receiver, NamedPipeClientStream Pipe) StartJobStats(string jobId, bool connect = true)
    {
        ProgramData();
        var args = JsonSerializer.Serialize(new
        {
            job_id = jobId,
            bareos_jobs = new[] { new { bareos_job_name = "b1", volumes = new[] { new { guid = "v1", total_bytes = 100 } } } }
        });
        var receiver = WebsocketMethods.GetMethod("get-job-stats").Invoke(args);
        // The pipe name is the fixed prefix plus the job id. The test only ever writes to it.
        var pipe = new NamedPipeClientStream(".", "Zenratec.Hdp.TimeBack.JobStats." + jobId, PipeDirection.Out);
        // With connect false, the pipe is left unconnected so the test can connect it later.
        if (connect) pipe.Connect(10_000);
        return (receiver, pipe);
    }

    private static string? Receive(IDataReceiver receiver)
    {
        // ReceiveData fills data through ref and returns whether it produced any. A false return
        // shows up here as null.
        string data = null!;
        var task = Task.Run(() => receiver.ReceiveData(ref data));
        // Runs on a task so that a ReceiveData that never returns fails the test after 10 s
        // instead of hanging it.
        Assert.True(task.Wait(10_000), "ReceiveData did not return.");
        return task.Result ? data : null;
    }

    [Fact]
    public void JobStatsEndsOnCompletedWhenANewOneOfTheSameJobStarts()
    {
        var jobId = Guid.NewGuid().ToString("N");
        var (receiver, pipe) = StartJobStats(jobId);

        // A new get-job-stats of the same job sets Completed on the running one.
        var (_, nextPipe) = StartJobStats(jobId, connect: false);
        // The first run ends without handing over any data.
        Assert.Null(Receive(receiver));
        pipe.Dispose();
        nextPipe.Connect(10_000);
        nextPipe.Dispose();
    }

    [Fact]
    public void JobStatsEndsWhenEveryBareosJobClosedThePipe()
    {
        var (receiver, pipe) = StartJobStats(Guid.NewGuid().ToString("N"));
        // Disposing the writer flushes the line and closes the pipe, which is the only connection
        // of the only bareos job.
        using (var writer = new StreamWriter(pipe))
        {
            writer.WriteLine("{\"guid\":\"v1\",\"job_bytes\":100}");
        }
        // The line is passed on exactly as written. The next receive returns nothing, because
        // every bareos job has now closed its pipe.
        Assert.Equal("{\"guid\":\"v1\",\"job_bytes\":100}", Receive(receiver));
        Assert.Null(Receive(receiver));
    }
}
