using PelneNix.Data;
using PelneNix.Services;

namespace PelneNix.Tests;

/// <summary>Starts PelneNix the way the program does: on a new data folder, set up, and signed in as its administrator.</summary>
public static class TestApp
{
    /// <summary>A Wednesday morning, so the week has finished days behind it and days still to come.</summary>
    public static readonly DateTime Now = new(2026, 6, 10, 10, 0, 0);

    /// <summary>
    /// Each call gives a fresh folder, so no test sees another test's data.
    /// </summary>
    public static string NewFolder() => Path.Combine(Path.GetTempPath(), "pelnenix-tests", Guid.NewGuid().ToString("N"));

    public static AppServices Started(FixedClock? clock = null, string? folder = null)
    {
        // Unless given, the clock is fixed at Now, so results never depend on the real date.
        var app = new AppServices(new AppPaths(folder ?? NewFolder()), clock ?? new FixedClock(Now));
        app.Initialise();
        return app;
    }

    public static AppServices SignedIn(FixedClock? clock = null)
    {
        var app = Started(clock);
        // Setup runs before sign-in because sign-in uses the sample data's administrator.
        app.Setup.Complete(DemoDataService.SampleSetup());
        app.Auth.SignIn(DemoDataService.AdminUsername, DemoDataService.AdminPin);
        return app;
    }
}
