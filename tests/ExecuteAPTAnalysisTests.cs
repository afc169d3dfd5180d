/*
 * Runs the copy-number engine, and its socket reader NewSocketInterop, against the tool built
 * under stubs, which sends length-prefixed frames of progress and text. The engine tests check the
 * end event and the relayed messages. The Analyze tests call the reader directly with callbacks
 * and count what reaches each one.
 */
using Zensaro.Core.Common;

namespace Zensaro.WorkflowFramework.Tests
{
    /// <summary>
    /// The copy-number engine starts the tool by its fixed name, which the README's test command
    /// puts on PATH.
    /// </summary>
    public class ExecuteAPTAnalysisTests
    {
        [Fact]
        public void Run_RelaysUpdateMessagesWithoutPrefix_AndCompletes()
        {
            string jobOrder = JobRun.WriteJobOrder(new[] { "c.txt", "d.txt" });
            var run = new JobRun(new ExecuteAPTAnalysis());

            run.Start(jobOrder, JobRun.ToolPath);

            Assert.Equal("Completed", run.WaitForEnd().Event);
            // The tool sends "APT-Update:" followed by text naming a "CYCHP file". The engine is
            // expected to drop the prefix and its separator and to say "results file" instead.
            Assert.Contains(run.Messages, message => message.StartsWith("c.txt: 3 lines, written to results file "));
            Assert.Contains(run.Messages, message => message.StartsWith("d.txt: 3 lines, written to results file "));
        }

        [Fact]
        public void MissingInputFile_FailsAndRelaysTheFatalError()
        {
            string jobOrder = JobRun.WriteJobOrder(new[] { "missing.txt" });
            var run = new JobRun(new ExecuteAPTAnalysis());

            run.Start(jobOrder, JobRun.ToolPath);

            Assert.Equal("Failed", run.WaitForEnd().Event);
            // Assert.Contains on a collection needs an equal element, so the tool's leading
            // newline must be gone from the relayed message.
            Assert.Contains("FATAL ERROR: input file not found: " + Path.Combine(Path.GetDirectoryName(jobOrder), "missing.txt"), run.Messages);
        }

        [Fact]
        public void AbortFromTheFirstMessage_StopsTheAnalysisAndEndsCanceled()
        {
            string jobOrder = JobRun.WriteJobOrder(new[] { "c.txt", "d.txt" });
            var engine = new ExecuteAPTAnalysis();
            var run = new JobRun(engine);
            // This handler is added after JobRun's, so the c.txt message is recorded before
            // AbortJob runs inside the event, and d.txt must then never arrive.
            engine.StatusProgressMessage += (sender, e, message) =>
            {
                if (message.Content.StartsWith("c.txt"))
                {
                    engine.AbortJob();
                }
            };

            run.Start(jobOrder, JobRun.ToolPath);

            var (end, status) = run.WaitForEnd();
            Assert.Equal("Aborted", end);
            Assert.Equal(ExecutionStatus.Canceled, status.StatusValue);
            Assert.DoesNotContain(run.Messages, message => message.StartsWith("d.txt"));
        }

        [Fact]
        public void AbortRightAfterStart_EndsCanceled()
        {
            var run = new JobRun(new ExecuteAPTAnalysis());

            run.Start(JobRun.WriteJobOrder(new[] { "c.txt", "d.txt" }), JobRun.ToolPath);
            run.Engine.AbortJob();

            Assert.Equal(ExecutionStatus.Canceled, run.WaitForEnd().Status.StatusValue);
        }

        [Fact]
        public void Analyze_PassesProgressAndMessagesToTheCallbacks()
        {
            string jobOrder = JobRun.WriteJobOrder(new[] { "c.txt", "d.txt" });
            var messages = new List<string>();
            int total = -1, steps = 0, ends = 0;

            // The callbacks follow the delegate order: message, progress count, step, terminate.
            // The tool sends TOTAL=2 in its BEGIN frame, one STEP per file and one END, so the
            // counts come to 2, 2 and 1.
            bool completed = new NewSocketInterop().Analyze(jobOrder, null,
                message => { messages.Add(message); return true; },
                (count, message) => total = count,
                () => { steps++; return true; },
                () => ends++);

            Assert.True(completed);
            Assert.Equal(2, total);
            Assert.Equal(2, steps);
            Assert.Equal(1, ends);
            // Unlike the engine's events, the callback gets the raw text, with its prefix and
            // "CYCHP file".
            Assert.Contains(messages, message => message.StartsWith("APT-Update:c.txt: 3 lines, written to CYCHP file "));
        }

        [Fact]
        public void Analyze_ToolThatCannotStart_ReturnsFalse()
        {
            // Only this class starts the tool by name, and its tests run one at a time.
            string path = Environment.GetEnvironmentVariable("PATH");
            // Removes every PATH folder that holds the tool, so starting it by name fails and
            // Analyze must return false rather than throw.
            Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator, path.Split(Path.PathSeparator).Where(folder => !File.Exists(Path.Combine(folder, "AnalysisToolStub")))));
            try
            {
                Assert.False(new NewSocketInterop().Analyze(JobRun.WriteJobOrder(new[] { "c.txt" }), null, message => true, (count, message) => { }, () => true, () => { }));
            }
            finally
            {
                // PATH is restored in finally so that later tests still find the tool by name.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
