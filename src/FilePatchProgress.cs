/*
 * Tracks progress of patching one file and republishes itself to the PatchManager on each change.
 * The constructor sets the updating label and zero percentages. ReportProgress then refreshes the
 * single-file percentage.
 */
using Octodiff.Diagnostics;

namespace GameLauncherCore;

public class FilePatchProgress : IOperationProgress, IProgressReporter
{
    private readonly PatchManager patchManager;

    public float SinglePercentage { get; private set; }
    public float OverallPercentage { get; private set; }
    public string SingleProgressInfo { get; private set; }
    public string? SingleProgressNoFileInfo { get; private set; }
    public string? OverallProgressNoFileInfo { get; private set; }

    internal FilePatchProgress(PatchManager patchManager, string filename)
    {
        this.patchManager = patchManager;
        SinglePercentage = 0;
        OverallPercentage = 0;
        SingleProgressInfo = Localization.Get(LocalizationID.UpdatingX, filename);
        // Registering at once lets the manager show the label at 0% before the first report
        // arrives.
        patchManager.SetProgress(this);
    }

    public void ReportProgress(string operation, long currentPosition, long total)
    {
        // Scales to percent, so 1234 of 5000 gives 24.68 and the final report gives 100. A zero
        // total yields NaN or infinity, not an exception.
        SinglePercentage = (float)((double)currentPosition / total * 100);
        // Passes this same object again, so the manager reads the updated values from it.
        patchManager.SetProgress(this);
    }
}
