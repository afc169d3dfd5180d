using System;
using Zensaro.WorkflowFramework;

namespace Zensaro.Core.Common
{
    /// <summary>
    /// The states a job passes through in an execution engine.
    /// </summary>
    public enum ExecutionStatus
    {
        Inprocess,
        Queued,
        Running,
        Complete,
        Failed,
        Canceled
    }

    /// <summary>
    /// The status of a job: its value and a text that describes it.
    /// </summary>
    public class JobStatus
    {
        public ExecutionStatus StatusValue { get; set; }
        public string StatusDescription { get; set; }
    }

    /// <summary>
    /// A job that a workflow hands to an execution engine.
    /// </summary>
    public class Job
    {
        public string ID { get; set; }
        public string AppID { get; set; }
        public string WorkflowID { get; set; }
        /// <summary>
        /// Path of the analysis executable.
        /// </summary>
        public string ExecutableName { get; set; }
        /// <summary>
        /// Path of the job order file.
        /// </summary>
        public string JobParams { get; set; }
        public string Description { get; set; }
        public ExecutionStatus Status { get; set; }
    }

    /// <summary>
    /// Names the job that an event is about, with a copy of its status.
    /// </summary>
    public class JobEventArgs : EventArgs
    {
        public string AppID { get; set; }
        public string JobID { get; set; }
        public string WorkflowID { get; set; }
        public JobStatus Status { get; set; } = new JobStatus();
    }

    /// <summary>
    /// A message from an execution engine: its type and its content.
    /// </summary>
    public class Message
    {
        public Message() : this(Resource.TextMessageType, null)
        {
        }

        public Message(string messageType, string content)
        {
            MessageType = messageType;
            Content = content;
        }

        public string MessageType { get; set; }
        public string Content { get; set; }
    }

    public delegate void JobStartedHandler(object sender, JobEventArgs e);
    public delegate void JobCompletedHandler(object sender, JobEventArgs e);
    public delegate void JobAbortedHandler(object sender, JobEventArgs e);
    public delegate void JobFailedHandler(object sender, JobEventArgs e);
    public delegate void JobNeedsResourcesHandler(object sender, JobEventArgs e);
    public delegate void StatusProgressMessageHandler(object sender, JobEventArgs e, Message message);

    /// <summary>
    /// Something whose current status can be read.
    /// </summary>
    public interface IStatus
    {
        JobStatus Status { get; }
    }

    /// <summary>
    /// An engine that runs one job and reports on it through events.
    /// </summary>
    public interface IJobExecutionEngine : IStatus
    {
        void GetCurrentJob(out Job job);
        void StartJob(Job job);
        void AbortJob();

        event JobStartedHandler JobStarted;
        event JobCompletedHandler JobCompleted;
        event JobAbortedHandler JobAborted;
        event StatusProgressMessageHandler StatusProgressMessage;
        event JobNeedsResourcesHandler JobNeedsResources;
        event JobFailedHandler JobFailed;
    }
}
