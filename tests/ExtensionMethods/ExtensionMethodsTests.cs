using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Zenratec.Hdp.Timeback.ExtensionMethods;

namespace Timeback.Tests.ExtensionMethods;

public class ExtensionMethodsTests
{
    private static string ProgramData()
    {
        var programData = Environment.GetEnvironmentVariable("ProgramData");
        if (programData == null)
        {
            programData = Directory.CreateTempSubdirectory("timeback-ext-").FullName;
            Environment.SetEnvironmentVariable("ProgramData", programData);
        }
        return programData;
    }

    [Fact]
    public void WriteJobConfigWritesTheDecodedContentToJobJson()
    {
        var programData = ProgramData();
        var job = "job-" + Guid.NewGuid().ToString("N");
        var config = "{\"fileset\":\"C:\\\\Users\"}";
        var args = JsonSerializer.Serialize(new { job_name = job, content = Convert.ToBase64String(Encoding.UTF8.GetBytes(config)) });

        Assert.Null(Methods.GetMethod("write-job-config").Invoke(args));

        var path = Path.Combine(programData, @"ZENRATEC\HDP\TimeBack\Plugin\Jobs\" + job + @"\job.json");
        Assert.Equal(config, File.ReadAllText(path));
    }

    [Fact]
    public void UnknownNamesThrowArgumentException()
    {
        Assert.Throws<ArgumentException>(() => Methods.GetMethod("get-job-stats"));
        Assert.Throws<ArgumentException>(() => WebsocketMethods.GetMethod("write-job-config"));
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
        var pipe = new NamedPipeClientStream(".", "Zenratec.Hdp.TimeBack.JobStats." + jobId, PipeDirection.Out);
        if (connect) pipe.Connect(10_000);
        return (receiver, pipe);
    }

    private static string? Receive(IDataReceiver receiver)
    {
        string data = null!;
        var task = Task.Run(() => receiver.ReceiveData(ref data));
        Assert.True(task.Wait(10_000), "ReceiveData did not return.");
        return task.Result ? data : null;
    }

    [Fact]
    public void JobStatsHandsOnWhatIsWrittenToThePipeAndEndsOnCompleted()
    {
        var jobId = Guid.NewGuid().ToString("N");
        var (receiver, pipe) = StartJobStats(jobId);
        var writer = new StreamWriter(pipe) { AutoFlush = true };
        writer.WriteLine("{\"guid\":\"v1\",\"job_bytes\":40}");
        writer.WriteLine("{\"guid\":\"v1\",\"job_bytes\":70}");
        Assert.Equal("{\"guid\":\"v1\",\"job_bytes\":40}", Receive(receiver));
        Assert.Equal("{\"guid\":\"v1\",\"job_bytes\":70}", Receive(receiver));

        // A new get-job-stats of the same job sets Completed on the running one.
        var (next, nextPipe) = StartJobStats(jobId, connect: false);
        Assert.Null(Receive(receiver));
        pipe.Dispose();

        // The new receiver ends when the job log tells of the job's end.
        nextPipe.Connect(10_000);
        using (var nextWriter = new StreamWriter(nextPipe) { AutoFlush = true })
        {
            nextWriter.WriteLine("  Termination:            Backup OK");
            Assert.Equal("  Termination:            Backup OK", Receive(next));
            Assert.Null(Receive(next));
        }
    }

    [Fact]
    public void JobStatsEndsWhenEveryBareosJobClosedThePipe()
    {
        var (receiver, pipe) = StartJobStats(Guid.NewGuid().ToString("N"));
        using (var writer = new StreamWriter(pipe))
        {
            writer.WriteLine("{\"guid\":\"v1\",\"job_bytes\":100}");
        }
        Assert.Equal("{\"guid\":\"v1\",\"job_bytes\":100}", Receive(receiver));
        Assert.Null(Receive(receiver));
    }
}
