/*
 * Builds a diagnostic report through the debug service, then either moves it into a chosen folder
 * or uploads it to HDP with a PUT request. The factory picks the mode from the arguments. Perform
 * creates the report first and deletes any leftover report file in a finally block, whichever mode
 * ran and whether or not it failed.
 */
using Zenratec.Hdp.Timeback;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;

namespace TimeBackAgentCLI.Operations;

internal class DebugReportOperationFactory : IOperationFactory {
    public IOperation Create(string[] args) {
        switch (args.Length) {
            // Only two argument shapes are accepted: exactly "--upload", or "--out" followed by a
            // folder. Anything else, including extra arguments, throws.
            case 1 when args[0].Equals("--upload"):
                return new DebugReportOperation();
            case 2 when args[0].Equals("--out"):
                return new DebugReportOperation(args[1]);
            default:
                throw new ArgumentException("Invalid arguments.");
        }
    }
}

internal class DebugReportOperation : IOperation {
    string outDir;
    string reportPath;

    /// <summary>
    /// An empty outDir selects upload mode in Perform.
    /// </summary>
    public DebugReportOperation(string outDir = "") {
        this.outDir = outDir;
        reportPath = "";
    }

    public void Perform() {
        reportPath = CreateReport();
        try {
            if (!string.IsNullOrEmpty(outDir))
                Save();
            else
                Upload();
        } finally {
            // After a successful Save the file has been moved, so nothing is found here. This
            // removes the report after Upload or after a failed save.
            if (File.Exists(reportPath))
                File.Delete(reportPath);
        }
    }

    private string CreateReport() {
        var task = Application.GetService<IDebugService>().CreateDebugReportAsync();
        // Blocks on the async call, so a failure surfaces as an AggregateException wrapping the
        // service's error.
        return task.Result;
    }

    private void Save() {
        if (!Directory.Exists(outDir))
            Directory.CreateDirectory(outDir);

        var info = InfoUtil.GetVersionInfo(false);
        var productInfo = info.AppProduct == "HDP"
            ? "HDP_PC_Agent_Report_"
            : "HDP_for_Business_Agent_Report_";
        // The file name is the product prefix plus the local time in yyyyMMdd_HHmmss form, with a
        // .zip extension.
        var savedPath = Path.Combine(outDir, productInfo + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
        File.Move(reportPath, savedPath);
        Console.WriteLine($"Saved to '{savedPath}'.");
    }

    private void Upload() {
        using var stream = File.OpenRead(reportPath);
        var response = Application.GetService<IHdpProxyService>().InvokeApi(new HdpApiRequest {
            Method = "PUT",
            Endpoint = "/timeback/diagnostic-reports",
            Payload = stream,
            Timeout = 600
        });
        // The response's string form goes into the exception message, which Main prints.
        if (!response.IsSuccess)
            throw new Exception($"Failed to upload the file.\n{response}");
        Console.WriteLine("Uploaded to HDP successfully.");
    }
}
