using RendaZo.Core;
using RendaZo.Localization;

namespace RendaZo.Tests;

/// <summary>Switching the language is global, so these run alone, never beside tests that compare messages.</summary>
[CollectionDefinition(nameof(CoreJobTests), DisableParallelization = true)]
[Collection(nameof(CoreJobTests))]
public class CoreJobTests
{
    private static Job Finish(Job job)
    {
        // A hung job fails the asserts after 20 seconds instead of blocking the run.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (job.Status <= JobStatus.Running && DateTime.UtcNow < deadline) Thread.Sleep(10);
        return job;
    }

    [Fact]
    public void Scheduler_runs_reports_cancels_and_records_failures()
    {
        var scheduler = new JobScheduler();
        var seen = new List<double>();
        var done = Finish(scheduler.Run("work", job =>
        {
            job.Report(40, "half", 4, 10);
            seen.Add(40);
        }));
        Assert.Equal(JobStatus.Succeeded, done.Status);
        // A job that returns ends at 100 even though it reported only 40.
        Assert.Equal(100, done.Percent);
        Assert.Equal([40.0], seen);

        using var started = new ManualResetEventSlim();
        var canceled = scheduler.Run("long", job =>
        {
            started.Set();
            while (true) job.Report(10, "waiting");
        });
        started.Wait(TimeSpan.FromSeconds(20));
        Assert.Same(canceled, scheduler.ActiveJob);
        // The loop never ends by itself, so a Canceled status shows Report stops it after Cancel.
        canceled.Cancel();
        Assert.Equal(JobStatus.Canceled, Finish(canceled).Status);

        var failed = Finish(scheduler.Run("bad", _ => throw new ImageFormatException("broken image")));
        Assert.Equal(JobStatus.Failed, failed.Status);
        Assert.Equal("broken image", failed.Error!.Message);
        Assert.Equal("broken image", failed.Message);
        Assert.Null(scheduler.ActiveJob);
        Assert.Equal(3, scheduler.Jobs.Count);
    }

    [Fact]
    public void Switching_language_changes_translations_and_unknown_keys_come_back()
    {
        try
        {
            L.Current.SetLanguage("fr-CA", persist: false);
            // A regional code falls back to its language.
            Assert.Equal("fr", L.Current.Code);
            Assert.Equal("_Fichier", L.T("Menu.File"));
            Assert.Equal("No.Such.Key", L.T("No.Such.Key"));
            L.Current.SetLanguage("ja", persist: false);
            // Keys Japanese lacks come back in English.
            Assert.Equal("_File", L.T("Menu.File"));
            Assert.Equal(L.T("Bool.Yes"), L.YesNo(true));
        }
        finally
        {
            // Restores English so later tests see English text.
            L.Current.SetLanguage("en", persist: false);
        }
        Assert.Equal("_File", L.T("Menu.File"));
        Assert.Equal("App — RendaZo", L.F("App.TitleNamed", "App"));
    }
}
