/*
 * Runs the APT2 engine through JobRun against the tool built under stubs, which counts the lines
 * of each input file and reports over a socket. Each test writes its own job order folder, starts
 * the job, and checks the end event, the relayed messages and the log the tool writes.
 */
using Zensaro.Core.Common;

namespace Zensaro.WorkflowFramework.Tests
{
    public class ExecuteAPT2AnalysisTests
    {
        [Fact]
        public void Run_RelaysGuiMessagesButNotProgress_AndCompletes()
        {
            // Each input file holds three lines, hence the expected "3 lines" texts below.
            string jobOrder = JobRun.WriteJobOrder(new[] { "a.txt", "b.txt" });
            var run = new JobRun(new ExecuteAPT2Analysis());

            run.Start(jobOrder, JobRun.ToolPath);

            Assert.Equal("Completed", run.WaitForEnd().Event);
            Assert.Contains("a.txt: 3 lines", run.Messages);
            Assert.Contains("b.txt: 3 lines", run.Messages);
            // The tool prefixes its reports with [GUI] or [Progress]. Only the [GUI] ones are
            // expected as messages, and without the prefix, while the log file keeps the raw text.
            Assert.DoesNotContain(run.Messages, message => message.Contains("Reading input file"));
            // Without a log-file parameter the log lies beside the job order.
            Assert.Contains("[GUI]b.txt: 3 lines", File.ReadAllText(Path.ChangeExtension(jobOrder, ".log")));
        }

        [Fact]
        public void MissingInputFile_FailsWithTheToolsErrorText()
        {
            string logFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            string jobOrder = JobRun.WriteJobOrder(new[] { "a.txt", "missing.txt" }, logFile);
            var run = new JobRun(new ExecuteAPT2Analysis());

            run.Start(jobOrder, JobRun.ToolPath);

            var (end, status) = run.WaitForEnd();
            Assert.Equal("Failed", end);
            Assert.Equal(ExecutionStatus.Failed, status.StatusValue);
            // The tool resolves the relative name against the job order's folder, so the expected
            // text uses the full path.
            Assert.Contains("Input file not found: " + Path.Combine(Path.GetDirectoryName(jobOrder), "missing.txt"), status.StatusDescription);
            // The log-file parameter of the job order names the log.
            Assert.Contains("[Error]Input file not found", File.ReadAllText(logFile));
        }

        [Fact]
        public void AbortRightAfterStart_EndsCanceled()
        {
            string jobOrder = JobRun.WriteJobOrder(new[] { "a.txt", "b.txt" });
            var run = new JobRun(new ExecuteAPT2Analysis());

            run.Start(jobOrder, JobRun.ToolPath);
            // Abort comes before the tool can report b.txt, so the job must end Aborted with
            // Canceled status rather than Completed.
            run.Engine.AbortJob();

            var (end, status) = run.WaitForEnd();
            Assert.Equal("Aborted", end);
            Assert.Equal(ExecutionStatus.Canceled, status.StatusValue);
            Assert.DoesNotContain("b.txt: 3 lines", run.Messages);
        }
    }
}
