using System;
using Zensaro.Core.Common;
using Zensaro.AnalysisInterop;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// This execution engine runs analyses inprocess using the APT specific call APTExecuteAnalysis.  This
    /// is a blocking call, and event notification for status updates is available.
    /// </summary>
    public class ExecuteAPTAnalysis : ExecuteAPTAnalysisBase
    {
        #region Protected Methods

        /// <summary>
        /// Run the analysis synchronously.
        /// </summary>
        /// <param name="jobOrderFilePath">Path of the file with job parameters.</param>
        /// <param name="executablePath">Path of the executable file.</param>
        /// <param name="aptLogFilePath">Path of the log file.</param>
        /// <returns>The execution status at the end of analysis.  (Success or Failure)</returns>
        protected override ExecutionStatus RunAnalysis(string jobOrderFilePath, string executablePath, string aptLogFilePath)
        {
            NewSocketInterop st = new NewSocketInterop();
            bool processComplete = st.Analyze(jobOrderFilePath,
                    aptLogFilePath,
                    AddMessage,
                    SetProgressCount,
                    StepProgress,
                    TerminateProgress);

            // An abort wins over the result returned by Analyze.
            if (!m_continueProcessing)
            {
                return ExecutionStatus.Canceled;
            }

            // Reaches here only when no abort was requested; the return value of Analyze decides
            // success.
            return processComplete ? ExecutionStatus.Complete : ExecutionStatus.Failed;
        }

        /// <summary>
        /// Abort the job.  This call must wait for the analysis to abort.  Once the analysis has completed aborting the OnAnalysisComplete event will be triggered.
        /// </summary>
        public override void AbortJob()
        {
            m_continueProcessing = false;
            SendProgessStatusMessage("Aborting");
        }

        #endregion

        #region Callback Methods From SocketEngineInterop dll

        /// <summary>
        /// Adds the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>Whether processing should continue.</returns>
        private bool AddMessage(string message)
        {
            // Cyto analysis outputs CYCHP file for copy number analysis and LOH analysis. So we modify the string to say results files.
            if (message.Contains(Resource.CYCHPOutput))
            {
                message = message.Replace(Resource.CYCHPOutput, Resource.ResultsFileOutput);
            }

            // Update messages have their prefix and the character after it removed; one no longer
            // than that is dropped.
            if (message.StartsWith(Resource.APTUpdateMsg))
            {
                if (message.Length > m_aptUpdateStartIndex)
                {
                    message = message.Substring(m_aptUpdateStartIndex);
                    SendProgessStatusMessage(message);
                }
            }
            else if (message.Contains(Resource.APTFatalError))
            {
                SendProgessStatusMessage(message.TrimStart('\n'));
            }

            // Returning false asks the analysis to stop; this is how AbortJob takes effect.
            return m_continueProcessing;
        }

        /// <summary>
        /// Sets the progress count.
        /// </summary>
        /// <param name="count">The count.</param>
        /// <param name="message">The message.</param>
        private void SetProgressCount(int count, string message)
        {
        }

        /// <summary>
        /// Triggered when the analysis should process one step.
        /// </summary>
        /// <returns>Whether processing should continue.</returns>
        private bool StepProgress()
        {
            return m_continueProcessing;
        }

        /// <summary>
        /// Triggered when the analysis should close it's progress.
        /// </summary>
        private void TerminateProgress()
        {
        }

        #endregion

        #region Declarations

        /// <summary>
        /// Set at construction, not in RunAnalysis, so that an AbortJob made before the worker
        /// starts is kept.
        /// </summary>
        private bool m_continueProcessing = true;
        /// <summary>
        /// Prefix length plus one, to skip the separator that follows the prefix.
        /// </summary>
        private int m_aptUpdateStartIndex = Resource.APTUpdateMsg.Length + 1;

        #endregion
    }
}
