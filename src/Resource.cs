namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// The texts that the execution engines report and look for.
    /// </summary>
    internal static class Resource
    {
        internal const string InprocessDescription = "In process";
        internal const string TextMessageType = "Text";
        internal const string JobInProcess = "The engine has already taken a job.";
        /// <summary>
        /// {0}: method, {1}: reason, then the job's ID, AppID, WorkflowID, ExecutableName, Status,
        /// JobParams and Description.
        /// </summary>
        internal const string JobException = "{0}: {1} Job ID: {2}, AppID: {3}, WorkflowID: {4}, executable: {5}, status: {6}, job order: {7}, description: {8}";
        internal const string MessageNotFoundFile = "File not found: {0}";
        internal const string DoAnalysisWorkflowException = "The analysis failed: ";
        internal const string CanceledByUserMsg = "Canceled by user";
        internal const string JobFailedMsg = "Job failed";
        internal const string APTLogExt = ".log";
        internal const string CYCHPOutput = "CYCHP file";
        internal const string ResultsFileOutput = "results file";
        /// <summary>
        /// Prefix of the copy-number tool's update messages; one separator character follows it.
        /// </summary>
        internal const string APTUpdateMsg = "APT-Update";
        /// <summary>
        /// Marks the copy-number tool's fatal error messages.
        /// </summary>
        internal const string APTFatalError = "FATAL ERROR";
    }
}
