// The workflow's part for one job: creates the engine, prints every event it raises, starts the
// job and waits for its end. Ctrl+C aborts the job.
// Usage: Example apt2|cn JOB_ORDER_FILE EXECUTABLE
using Zensaro.Core.Common;
using Zensaro.WorkflowFramework;

if (args.Length != 3 || (args[0] != "apt2" && args[0] != "cn"))
{
    Console.Error.WriteLine("usage: Example apt2|cn JOB_ORDER_FILE EXECUTABLE");
    return 2;
}

ExecuteAPTAnalysisBase engine = args[0] == "apt2" ? new ExecuteAPT2Analysis() : new ExecuteAPTAnalysis();
var finished = new ManualResetEventSlim();
var result = ExecutionStatus.Failed;

void End(string what, JobEventArgs e)
{
    Console.WriteLine(what + ": " + e.Status.StatusDescription);
    result = e.Status.StatusValue;
    finished.Set();
}

engine.StatusProgressMessage += (sender, e, message) => Console.WriteLine("Status: " + message.Content);
engine.JobStarted += (sender, e) => Console.WriteLine("Started: job " + e.JobID);
engine.JobCompleted += (sender, e) => End("Completed", e);
engine.JobFailed += (sender, e) => End("Failed", e);
engine.JobAborted += (sender, e) => End("Aborted", e);
Console.CancelKeyPress += (sender, e) =>
{
    e.Cancel = true;
    engine.AbortJob();
};

try
{
    engine.StartJob(new Job { ID = "1", AppID = "Example", WorkflowID = "1", Description = "Example job", JobParams = args[1], ExecutableName = args[2] });
}
catch (Exception ex)
{
    Console.WriteLine("Refused: " + ex.Message);
    return 1;
}

finished.Wait();
return result == ExecutionStatus.Complete ? 0 : 1;
