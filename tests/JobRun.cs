/*
 * Wraps one engine for a test. It subscribes to the status and end events before Start, queues
 * each message's content, and keeps the first end event with its status for WaitForEnd. ToolPath
 * and WriteJobOrder build the executable path and the job order that Start passes as
 * ExecutableName and JobParams.
 */
using System.Collections.Concurrent;
using Zensaro.Core.Common;

namespace Zensaro.WorkflowFramework.Tests
{
    /// <summary>
    /// Runs one job on an engine as a workflow does and records the events it raises.
    /// </summary>
    internal sealed class JobRun
    {
        /// <summary>
        /// A concurrent queue lets event handlers enqueue while the test thread reads.
        /// </summary>
        public readonly ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();
        /// <summary>
        /// TrySetResult keeps only the first end event; any later one is ignored.
        /// </summary>
        private readonly TaskCompletionSource<(string Event, JobStatus Status)> m_end = new TaskCompletionSource<(string, JobStatus)>();

        public JobRun(ExecuteAPTAnalysisBase engine)
        {
            Engine = engine;
            engine.StatusProgressMessage += (sender, e, message) => Messages.Enqueue(message.Content);
            engine.JobCompleted += (sender, e) => m_end.TrySetResult(("Completed", e.Status));
            engine.JobFailed += (sender, e) => m_end.TrySetResult(("Failed", e.Status));
            engine.JobAborted += (sender, e) => m_end.TrySetResult(("Aborted", e.Status));
        }

        public ExecuteAPTAnalysisBase Engine { get; }

        /// <summary>
        /// The stand-in analysis tool that stubs/ builds.
        /// </summary>
        public static string ToolPath
        {
            get
            {
                var folder = new DirectoryInfo(AppContext.BaseDirectory);
                // Climbs from the test binaries' folder to the one that holds stubs/bin.
                while (!File.Exists(Path.Combine(folder.FullName, "stubs", "bin", "AnalysisToolStub")))
                {
                    folder = folder.Parent;
                }
                return Path.Combine(folder.FullName, "stubs", "bin", "AnalysisToolStub");
            }
        }

        /// <summary>
        /// Writes a job order in a new folder, with a small input file for each name given that
        /// does not start with "missing", and returns its path.
        /// </summary>
        public static string WriteJobOrder(string[] inputNames, string logFile = null)
        {
            string folder = Directory.CreateTempSubdirectory("job").FullName;
            string parameters = logFile == null ? string.Empty : string.Format("<Parameter name=\"log-file\" currentValue=\"{0}\" />", logFile);
            foreach (string name in inputNames)
            {
                if (!name.StartsWith("missing"))
                {
                    // Three lines each, so the tool reports "3 lines" per file.
                    File.WriteAllText(Path.Combine(folder, name), "a\nb\nc\n");
                }
                // The name stays relative, since the tool resolves it against the job order's
                // folder. A missing file is still listed, so the tool meets it.
                parameters += string.Format("<Parameter name=\"input-file\" currentValue=\"{0}\" />", name);
            }
            string jobOrder = Path.Combine(folder, "job.xml");
            // The element nesting matches the path the tool selects its parameters by.
            File.WriteAllText(jobOrder, "<WorkflowStepParameters><ParameterFile><ParameterSet><Parameters>" + parameters + "</Parameters></ParameterSet></ParameterFile></WorkflowStepParameters>");
            return jobOrder;
        }

        public void Start(string jobOrder, string executable)
        {
            Engine.StartJob(new Job { ID = "1", AppID = "Tests", WorkflowID = "1", Description = "Test job", JobParams = jobOrder, ExecutableName = executable });
        }

        public (string Event, JobStatus Status) WaitForEnd()
        {
            // Fails the test after 60 seconds, rather than hanging, if no end event came.
            Assert.True(m_end.Task.Wait(TimeSpan.FromSeconds(60)), "the job did not end");
            return m_end.Task.Result;
        }
    }
}
