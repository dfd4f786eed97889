/*
 * Publishes a validated 3.1.0 of the tool to the test site and checks the shell's update view
 * model from two installed versions. From 3.1.0 nothing is offered. From 3.0.2 the update is
 * offered, its message names both versions, and it can be installed because installedByMsi is
 * true.
 */
using GalbeRa.Deploy.Shell;

namespace GalbeRa.Deploy.Tests.App;

// The app's own update, checked on the site DEPLOY_MISES_A_JOUR names (the stand-in). Its install is msiexec's, Windows only.
public sealed class AppUpdateTests
{
    [Fact]
    public async Task A_newer_validated_version_of_the_tool_is_proposed()
    {
        await using var app = await DesktopApp.StartAsync();
        await DeployProgram.PublishAsync(app.Site.BaseAddress, app.Token, ToolUpdateViewModel.ToolProduct, "3.1.0", validate: true);
        // The variable is process-wide, so the finally block clears it to keep it from reaching
        // later tests.
        Environment.SetEnvironmentVariable("DEPLOY_MISES_A_JOUR", app.Site.BaseAddress);
        try
        {
            var update = app.Shell.Update;
            await update.CheckAsync(new Version(3, 1, 0), installedByMsi: true);
            Assert.False(update.IsAvailable, update.Status);

            await update.CheckAsync(new Version(3, 0, 2), installedByMsi: true);
            Assert.True(update.IsAvailable, update.Status);
            Assert.Contains("3.1.0", update.Message);
            Assert.Contains("3.0.2", update.Message);
            Assert.True(update.InstallCommand.CanExecute(null));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DEPLOY_MISES_A_JOUR", null);
        }
    }
}
