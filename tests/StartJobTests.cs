/*
 * Checks that StartJob refuses bad input. A missing job order or executable fails the job and
 * throws, and an engine that has taken a job refuses another.
 */
using Zensaro.Core.Common;

namespace Zensaro.WorkflowFramework.Tests
{
    public class StartJobTests
    {
        [Fact]
        public void MissingJobOrderOrExecutable_FailsTheJobAndThrows()
        {
            string jobOrder = JobRun.WriteJobOrder(new[] { "a.txt" });

            var missingJobOrder = new JobRun(new ExecuteAPT2Analysis());
            var error = Assert.Throws<Exception>(() => missingJobOrder.Start(Path.Combine(Path.GetTempPath(), "no-such-job.xml"), JobRun.ToolPath));
            // Only the file name appears, not the full path. The same text becomes the status
            // description and a relayed message.
            Assert.Equal("File not found: no-such-job.xml", error.Message);
            Assert.Equal(ExecutionStatus.Failed, missingJobOrder.Engine.Status.StatusValue);
            Assert.Equal(error.Message, missingJobOrder.Engine.Status.StatusDescription);
            Assert.Contains(error.Message, missingJobOrder.Messages);

            var missingExecutable = new JobRun(new ExecuteAPTAnalysis());
            error = Assert.Throws<Exception>(() => missingExecutable.Start(jobOrder, "/no/such-tool"));
            Assert.Equal("File not found: such-tool", error.Message);
            Assert.Equal(ExecutionStatus.Failed, missingExecutable.Engine.Status.StatusValue);
        }

        [Fact]
        public void SecondStartJob_IsRefused()
        {
            var run = new JobRun(new ExecuteAPT2Analysis());
            // This first start fails, yet the second is still refused with the in-process text. So
            // a failed start leaves the engine holding its job.
            Assert.Throws<Exception>(() => run.Start("no-such-job.xml", JobRun.ToolPath));

            var error = Assert.Throws<Exception>(() => run.Start(JobRun.WriteJobOrder(new[] { "a.txt" }), JobRun.ToolPath));
            Assert.Contains(Resource.JobInProcess, error.Message);
        }
    }
}
