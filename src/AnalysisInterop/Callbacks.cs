namespace Zensaro.AnalysisInterop.MessageCallBackInterop
{
    /// <summary>
    /// Passes on a message of the analysis.
    /// </summary>
    /// <returns>Whether processing should continue.</returns>
    public delegate bool AddStatusMessage(string message);
}

namespace Zensaro.AnalysisInterop.ProgressCallBackInterop
{
    /// <summary>
    /// Announces how many steps the analysis will take.
    /// </summary>
    public delegate void SetProgressCount(int count, string message);

    /// <summary>
    /// Marks one step of the analysis as done.
    /// </summary>
    /// <returns>Whether processing should continue.</returns>
    public delegate bool StepProgress();

    /// <summary>
    /// Marks the end of the analysis's progress.
    /// </summary>
    public delegate void TerminateProgress();
}
