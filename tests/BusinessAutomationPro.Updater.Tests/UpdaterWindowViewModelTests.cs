/*
 * Checks how UpdaterWindowViewModel reports a failed run and how it treats progress values, both
 * out of range and after completion.
 */
namespace BusinessAutomationPro.Updater.Tests;

public sealed class UpdaterWindowViewModelTests
{
    [Fact]
    public void FailureCodeMessageComesBeforeTheExitCodeMessage()
    {
        var locked = new UpdaterWindowViewModel();
        var general = new UpdaterWindowViewModel();

        // The specific code wins over the exit code: with it, FailureCode and the announcement
        // show the code; without it, FailureCode falls back to the exit code's name.
        locked.CompleteWithFailure(UpdaterExitCode.ApplyFailed, "UPD-APPLY-DIRECTORY-LOCKED");
        general.CompleteWithFailure(UpdaterExitCode.ApplyFailed);

        Assert.NotEqual(general.DetailText, locked.DetailText);
        Assert.Equal("UPD-APPLY-DIRECTORY-LOCKED", locked.FailureCode);
        Assert.Equal("ApplyFailed", general.FailureCode);
        Assert.Contains("UPD-APPLY-DIRECTORY-LOCKED", locked.StatusAnnouncement);
        Assert.True(locked.HasFailed && locked.IsTerminal);
    }

    [Fact]
    public void ProgressIsClampedAndIgnoredAfterCompletion()
    {
        var viewModel = new UpdaterWindowViewModel();

        // 140 is clamped to 100, and -5 below is clamped to 0.
        viewModel.Apply(new UpdaterProgressUpdate(140, "status", "detail"));
        Assert.Equal(100, viewModel.ProgressPercentage);
        viewModel.Apply(new UpdaterProgressUpdate(-5, "status", "detail"));
        Assert.Equal(0, viewModel.ProgressPercentage);

        viewModel.CompleteSuccessfully();
        // After success, this update is ignored: the percentage stays 100 and the status stays the
        // completed text.
        viewModel.Apply(UpdaterProgressUpdate.Preparing());

        Assert.Equal(100, viewModel.ProgressPercentage);
        Assert.Equal(UpdaterProgressUpdate.Completed().StatusText, viewModel.StatusText);
        Assert.True(viewModel.IsSuccess);
    }
}
