using System;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Reflection;
using System.Xml.XPath;

using Zensaro.Core.Common;
using Zensaro.AnalysisInterop;
using Utilities;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// Implementation of IJobExecutionEngine that runs analyses in process with the workflow.
    /// </summary>
    public abstract class ExecuteAPTAnalysisBase : IJobExecutionEngine
    {
        /// <summary>
        /// Set once by StartJob and never cleared, so each engine instance runs exactly one job; a
        /// second StartJob call throws.
        /// </summary>
        private Job m_job;
        /// <summary>
        /// One shared status object, written by StartJob, the background worker and the derived
        /// RunAnalysis; event args copy its values rather than passing it out.
        /// </summary>
        private readonly JobStatus m_status = new JobStatus();
        private readonly ILogger m_Logger;
        /// <summary>
        /// Holds the most recent progress text sent through SendProgessStatusMessage.
        /// </summary>
        private string _lastMessage;

        /// <summary>
        /// A new engine reports Inprocess until StartJob moves it to Running.
        /// </summary>
        public ExecuteAPTAnalysisBase()
        {
            m_Logger = DIContainer.Resolve<ILogger>(AffxResource.TextLoggerKey);

            // job is inprocess
            m_status.StatusValue = ExecutionStatus.Inprocess;
            m_status.StatusDescription = Resource.InprocessDescription;
        }

        #region Implement IJobExecutionEngine : IStatus
        /// <summary>
        /// Get's the execution engine current status
        /// </summary>
        public JobStatus Status
        {
            // Returns the live object, so callers see later changes made from the worker thread.
            get { return m_status; }
        }
        #endregion

        #region IJobExecutionEngine Members

        /// <summary>
        /// Get the current job.
        /// </summary>
        /// <param name="job">Out the current job.</param>
        public void GetCurrentJob(out Job job)
        {
            job = m_job;
        }

        /// <summary>
        /// Creates a JobEventArgs object
        /// </summary>
        /// <param name="status">The status of the job</param>
        /// <returns>The JobEventArgs object.</returns>
        protected JobEventArgs CreateNewEventArgs(JobStatus status)
        {
            // Requires m_job to be set; calling this before StartJob throws a
            // NullReferenceException.
            JobEventArgs e = new JobEventArgs();

            e.AppID = m_job.AppID;
            e.JobID = m_job.ID;
            e.WorkflowID = m_job.WorkflowID;
            // Takes a copy of the status so later changes on the worker thread do not alter args
            // already handed to listeners.
            e.Status = new JobStatus()
            {
                StatusValue = status.StatusValue,
                StatusDescription = status.StatusDescription
            };

            return e;
        }

        /// <summary>
        /// Send the progress status message to the event handler and the log.
        /// </summary>
        /// <param name="message">The message describing the program status.</param>
        protected void SendProgessStatusMessage(string message)
        {
            // The message is recorded even when no handler is attached.
            _lastMessage = message;
            if (StatusProgressMessage != null)
            {
                StatusProgressMessage(this, CreateNewEventArgs(Status), new Message(Resource.TextMessageType, message));
            }
        }

        /// <summary>
        /// Start the job.  This should be an asynchronous call.
        /// </summary>
        /// <param name="job">The job.</param>
        public void StartJob(Job job)
        {
            // Guards against reuse: an engine that has already taken a job refuses any other, even
            // after that job has finished.
            if (m_job != null)
            {
                string message = string.Format(Resource.JobException, MethodBase.GetCurrentMethod().Name, Resource.JobInProcess, m_job.ID, m_job.AppID, m_job.WorkflowID, m_job.ExecutableName, m_job.Status, m_job.JobParams, m_job.Description);
                throw new Exception(message);
            }

            m_job = job;
            // The value says Running while the description says Queued until the first progress
            // message arrives.
            Status.StatusValue = ExecutionStatus.Running;
            Status.StatusDescription = ExecutionStatus.Queued.ToString();

            // JobStarted fires before the input files are checked, so a listener may see a start
            // followed by an exception from this method.
            if (JobStarted != null)
            {
                JobStarted(this, CreateNewEventArgs(Status));
            }
            
            // Get job params and analysis executable
            string jobOrderFilePath = m_job.JobParams;

            // Needs m_job to be set first, because building the event args reads it.
            SendProgessStatusMessage(job.Description + " started: " + DateTime.Now);
            
            // Check the input file existence
            CheckFileExistence(jobOrderFilePath);
            
            // Check the analysis executable file existence
            CheckFileExistence(job.ExecutableName);

            // Get the log file path
            string logFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(jobOrderFilePath) + DateTime.Now.Ticks);
            // The log path carries the tick count so repeated runs of the same job order get
            // different temp names, e.g. "order" plus 636000000000000000.
            var socketData = new SocketAnalysisData(jobOrderFilePath, job.ExecutableName, logFilePath);

            // Start background worker process to invoke analysis DLL so analysis doesn't block the user interface thread.
            var analysisWorker = new BackgroundWorker();
            // Only DoWork is hooked; results go out through PublishJobStatus, not
            // RunWorkerCompleted.
            analysisWorker.DoWork += analysisWorker_DoWork;
            // Returns at once; RunAnalysis and the completion events run on a thread-pool thread.
            analysisWorker.RunWorkerAsync(socketData);
        }

        /// <summary>
        /// Checks that the given file exists and fails the job otherwise.
        /// </summary>
        /// <param name="filePath">The path of the file.</param>
        private void CheckFileExistence(string filePath)
        {
            // Only the file name goes into the failure message, not the full path.
            string fileName = Path.GetFileName(filePath);
            if (!File.Exists(filePath))
            {
                // Marks the job Failed before throwing so that Status already shows the failure
                // when StartJob's caller catches the exception.
                Status.StatusValue = ExecutionStatus.Failed;
                Status.StatusDescription = string.Format(Resource.MessageNotFoundFile, fileName);
                SendProgessStatusMessage(Status.StatusDescription);
                throw new Exception(Status.StatusDescription);
            }
        }

        /// <summary>
        /// Data object required for async call to analysis DLL so GUI thread is not blocked.
        /// </summary>
        public class SocketAnalysisData
        {
            public readonly string m_jobOrderFileName = string.Empty;
            public readonly string m_logFileName = string.Empty;
            public readonly string m_ExecutableFileName = string.Empty;

            public SocketAnalysisData(string jobOrderFileName, string executableFileName, string logFileName)
            {
                m_jobOrderFileName = jobOrderFileName;
                m_ExecutableFileName = executableFileName;
                m_logFileName = logFileName;
            }
        }

        /// <summary>
        /// Background worker executing analsyis.  This method must not change the user interface.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.ComponentModel.DoWorkEventArgs"/> instance containing the event data.</param>
        private void analysisWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Worker threads do not take the caller's culture, so it is set again before the
            // analysis runs.
            UtilitiesHelper.SetCurrentCulture();
            // Get the analysis params.
            var analysisData = e.Argument as SocketAnalysisData;

            try
            {
                // Whatever status RunAnalysis returns replaces the shared status; any description
                // set during the run is kept.
                Status.StatusValue = RunAnalysis(analysisData.m_jobOrderFileName, analysisData.m_ExecutableFileName, analysisData.m_logFileName);
            }
            catch (Exception ex)
            {
                string message = string.Format(AffxResource.LogFormat, MethodBase.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                // Cancellation is told apart from failure only by an exact match on the exception
                // message text.
                if (Resource.CanceledByUserMsg == ex.Message)
                {
                    m_Logger.Write(message, Category.Info, Severity.Warning);
                    Status.StatusValue = ExecutionStatus.Canceled;
                }
                else
                {
                    Status.StatusValue = ExecutionStatus.Failed;
                    m_Logger.Write(message, Category.Error, Severity.Error);
                    // Message the exception content, the framework code will log job status details.
                }
                // On any exception the description is replaced with a prefix plus the exception
                // text, for both canceled and failed jobs.
                Status.StatusDescription = Resource.DoAnalysisWorkflowException + ex.Message;
                if (StatusProgressMessage != null)
                {
                    // The args are built inline, with the same fields and status copy as
                    // CreateNewEventArgs.
                    var args = new JobEventArgs()
                    {
                        AppID = m_job.AppID,
                        JobID = m_job.ID,
                        WorkflowID = m_job.WorkflowID,
                        Status = new JobStatus()
                        {
                            StatusValue = Status.StatusValue,
                            StatusDescription = Status.StatusDescription
                        }
                    };
                    StatusProgressMessage(this, args, new Message(Resource.TextMessageType, Status.StatusDescription));
                }
            }

            // Publish job status to the workflow.
            PublishJobStatus();
        }

        /// <summary>
        /// Publishes the job status.
        /// </summary>
        private void PublishJobStatus()
        {
            // publish status to workflow project
            var jobStatus = new JobEventArgs();
            jobStatus.AppID = m_job.AppID;
            jobStatus.JobID = m_job.ID;
            jobStatus.WorkflowID = m_job.WorkflowID;
            // Relies on JobEventArgs creating its own Status instance; this method only sets its
            // fields.
            jobStatus.Status.StatusValue = Status.StatusValue;
            jobStatus.Status.StatusDescription = Status.StatusDescription;

            // publish status to the workflow
            if (Status.StatusValue == ExecutionStatus.Complete)
            {
                if (StatusProgressMessage != null)
                {
                    var msg = new Message();
                    msg.Content = Status.StatusValue.ToString();

                    //Message message object contains the message type DEFAULT(TextMessageType) and content(msg)
                    StatusProgressMessage(this, jobStatus, msg);
                }
                if (JobCompleted != null)
                {
                    JobCompleted(this, jobStatus);
                }
            }
            else if (Status.StatusValue == ExecutionStatus.Canceled)
            {
                // The canceled description is replaced with a fixed text and a timestamp; any
                // detail gathered earlier is dropped.
                jobStatus.Status.StatusDescription = Resource.CanceledByUserMsg + ": " + DateTime.Now;
                if (JobAborted != null)
                {
                    JobAborted(this, jobStatus);
                }
            }
            else
            {
                // Any status other than Complete or Canceled, Running included, is reported to
                // listeners as Failed.
                jobStatus.Status.StatusValue = ExecutionStatus.Failed;
                jobStatus.Status.StatusDescription = Resource.JobFailedMsg + ": " + Status.StatusDescription + " " + DateTime.Now;
                if (JobFailed != null)
                {
                    JobFailed(this, jobStatus);
                }
            }
        }

        /// <summary>
        /// Run the analysis synchronously.
        /// </summary>
        /// <param name="jobOrderFilePath">Path of the job order file.</param>
        /// <param name="executablePath">Path of the executable file.</param>
        /// <param name="aptLogFilePath">Path of the log file.</param>
        /// <returns>The execution status at the end of analysis.  (Success or Failure)</returns>
        protected abstract ExecutionStatus RunAnalysis(string jobOrderFilePath, string executablePath, string aptLogFilePath);

        /// <summary>
        /// Abort the job.  This call must wait for the process to abort.  The status of AnalyisceComplete will be delivered once the job has terminated properly.
        /// </summary>
        public abstract void AbortJob();
                
        /// <summary>
        /// This event is triggered when an execution engine starts it's job.
        /// </summary>
        public event JobStartedHandler JobStarted;

        /// <summary>
        /// This event is triggered when an execution engine completes it's job.
        /// </summary>
        public event JobCompletedHandler JobCompleted;

        /// <summary>
        ///  This event is triggered when an execution engine is aborted when processing is cancelled.
        /// </summary>
        public event JobAbortedHandler JobAborted;

        /// <summary>
        ///  This event is triggered when an on going message is available to be logged or apply for a display.
        /// </summary>
        public event StatusProgressMessageHandler StatusProgressMessage;
        
        /// <summary>
        ///  This event is triggered when an execution engine needs resource to proceed.
        /// </summary>
        public event JobNeedsResourcesHandler JobNeedsResources;

        /// <summary>
        ///  This event is triggered when an execution engine finish it's work and return the job fail message.
        /// </summary>
        public event JobFailedHandler JobFailed;
        #endregion

        /// <summary>
        /// Gets the log.
        /// </summary>
        /// <value>The log.</value>
        protected ILogger Logger
        {
            // Gives derived engines the logger resolved in the constructor.
            get { return m_Logger; }
        }        
    }
}
