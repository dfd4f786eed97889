/*
 * Drives the desktop app's local jobs end to end. Each test starts a fresh DesktopApp on a
 * temporary folder with a test site running, opens a page view model through the shell, and plays
 * the user by answering the dialogs and confirmations the page raises. Page calls such as
 * CreateAsync or RemoveAsync return tasks that stay pending while their dialog or confirmation is
 * open, so each test starts the call, handles the dialog, and only then awaits the task. NoLog
 * gives a second settings view model a log that records nothing.
 */
using System.IO.Compression;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.Modules.Keys;
using GalbeRa.Deploy.Modules.Logs;
using GalbeRa.Deploy.Modules.Settings;
using GalbeRa.Deploy.Modules.Sites;

namespace GalbeRa.Deploy.Tests.App;

// The desktop app's jobs on the machine itself (keys, activity log, settings) and the site's database, through their
// view models as the app composes them.
public sealed class AppLocalJobTests
{
    /// <summary>
    /// No site is added in this test, so the new key's row is expected to be unused before it is
    /// removed.
    /// </summary>
    [Fact]
    public async Task An_ssh_key_is_created_listed_and_removed_once_no_site_uses_it()
    {
        await using var app = await DesktopApp.StartAsync();
        var keys = app.Page<KeysViewModel>("keys");

        // CreateAsync stays pending while the editor is open and is awaited only after
        // FinishCommand closes it.
        var creating = keys.CreateAsync();
        var editor = await app.DialogAsync<KeyEditorViewModel>();
        editor.Name = "deploy-essai";
        editor.Passphrase = false;
        await editor.RunAsync();
        Assert.Empty(editor.Problems);
        Assert.StartsWith("ssh-ed25519 ", editor.PublicKey);
        editor.FinishCommand.Execute(null);
        await creating;

        var row = Assert.Single(keys.Rows, r => r.Name == "deploy-essai");
        Assert.False(row.IsUsed);
        // Both sides are trimmed so that a trailing newline in either the editor's text or the
        // stored key does not fail the comparison.
        Assert.Equal(editor.PublicKey.Trim(), keys.PublicKeyOf(row).Trim());

        // A second key under the same name is refused by the editor itself.
        var again = keys.CreateAsync();
        var second = await app.DialogAsync<KeyEditorViewModel>();
        second.Name = "deploy-essai";
        await second.RunAsync();
        Assert.NotEmpty(second.Problems);
        // Cancel closes the refused editor so that the pending CreateAsync can complete.
        second.Cancel();
        await again;

        var removing = keys.RemoveAsync(row);
        await app.AnswerAsync(confirm: true);
        await removing;
        Assert.DoesNotContain(keys.Rows, r => r.Name == "deploy-essai");
    }

    /// <summary>
    /// Adding a site and switching to the dark theme put entries in the log; the theme change is
    /// expected to be the only settings entry of the day.
    /// </summary>
    [Fact]
    public async Task The_activity_log_is_filtered_exported_and_its_entries_deleted()
    {
        await using var app = await DesktopApp.StartAsync();
        await app.AddSiteAsync();
        app.Page<SettingsViewModel>("settings").IsDarkTheme = true;

        var logs = app.Page<LogsViewModel>("logs");
        // The shell's navigation loads the log on its own (its summary written last): wait for it rather than load it a second time at once.
        await DesktopApp.Until(() => logs.Summary.Length > 0);
        // An empty parameter clears every filter, so the shown rows should equal TotalCount.
        logs.Receive("");
        var all = logs.Rows.Count;
        Assert.Equal(logs.TotalCount, all);

        // Pre-filtered as the home page opens it, then by text.
        logs.Receive("kind=settings;period=day");
        Assert.Equal(ActivityKind.Settings, Assert.Single(logs.Rows).Kind);
        logs.Receive("");
        Assert.Equal(all, logs.Rows.Count);
        logs.Search = "Essai";
        Assert.All(logs.Rows, r => Assert.Contains("Essai", r.CopyText));

        var csv = Path.Combine(app.Folder, "journal.csv");
        logs.Export(csv);
        Assert.Null(logs.Error);
        // The CSV holds one header line plus one line per row shown, so an export under a search
        // writes only the filtered rows.
        Assert.Equal(logs.Rows.Count + 1, File.ReadAllLines(csv).Length);

        // One entry, then every entry shown (and only those).
        var shown = logs.Rows.Count;
        var removing = logs.RemoveAsync(logs.Rows[0]);
        await app.AnswerAsync(confirm: true);
        await removing;
        Assert.Equal(shown - 1, logs.Rows.Count);
        // ClearAsync removes only the rows the search shows. For example, with 5 entries of which
        // 3 match "Essai", one removal leaves 2 shown and the clear removes them. Resetting the
        // search then shows 5 - 3 = 2.
        var clearing = logs.ClearAsync();
        await app.AnswerAsync(confirm: true);
        await clearing;
        Assert.Empty(logs.Rows);
        logs.Search = "";
        Assert.Equal(all - shown, logs.Rows.Count);
    }

    /// <summary>
    /// Each setter applies and saves at once: the theme reaches the Theme double straight away, and
    /// Settings.Load reads the values back without a save call.
    /// </summary>
    [Fact]
    public async Task Settings_are_applied_saved_and_read_back_and_the_journal_exported()
    {
        await using var app = await DesktopApp.StartAsync();
        var settings = app.Page<SettingsViewModel>("settings");
        settings.IsDarkTheme = true;
        settings.DefaultChannel = "test";
        settings.ValidateOnPublish = true;
        // Taking the last offered choice keeps the test independent of the list's actual values.
        settings.LogKeepDays = settings.KeepDayChoices[^1].Value;
        Assert.Null(settings.Error);
        Assert.Equal(ThemePreference.Dark, app.Themes.Applied);

        var saved = app.Composition.Settings.Load();
        Assert.Equal((ThemePreference.Dark, "test", true, settings.KeepDayChoices[^1].Value),
            (saved.Theme, saved.DefaultChannel, saved.ValidateOnPublish, saved.Log.KeepDays));
        // A view model built over the same settings store shows that the values come from storage;
        // NoLog keeps it out of the app's activity log.
        var reread = new SettingsViewModel(new SettingsServices(app.Composition.Settings, app.Themes, new NoLog()));
        Assert.True(reread.IsDarkTheme);
        Assert.Equal("test", reread.DefaultChannel);

        var zip = Path.Combine(app.Folder, "journal.zip");
        settings.ExportLog(zip);
        using var archive = ZipFile.OpenRead(zip);
        Assert.NotEmpty(archive.Entries);
    }

    [Fact]
    public async Task The_site_database_is_set_then_removed()
    {
        await using var app = await DesktopApp.StartAsync();
        var sites = await app.AddSiteAsync();

        var opening = sites.DatabaseAsync(sites.Rows[0]);
        var database = await app.DialogAsync<SiteDatabaseViewModel>();
        // The dialog loads asynchronously, and CanManage turning true marks it ready before
        // HasDatabase is read.
        await DesktopApp.Until(() => database.CanManage);
        Assert.False(database.HasDatabase);
        // Sqlite is picked by its key from the offered engines; Result is passed as the assertion
        // message in case HasDatabase stays false.
        database.Engine = database.Engines.Single(e => e.Key == "Sqlite");
        await database.SaveAsync();
        Assert.True(database.HasDatabase, database.Result);

        // Removing asks a second click.
        await database.RemoveAsync();
        // The database is still there after the first call; the second call removes it.
        Assert.True(database.HasDatabase);
        await database.RemoveAsync();
        Assert.False(database.HasDatabase, database.Result);
        database.FinishCommand.Execute(null);
        await opening;
    }

    /// <summary>
    /// An IActivityLog that drops writes and reads back empty.
    /// </summary>
    private sealed class NoLog : IActivityLog
    {
        public void Write(ActivityEntry entry) { }
        public IReadOnlyList<ActivityEntry> Read() => [];
        public void Remove(Guid id) { }
        public void RemoveRange(IReadOnlyCollection<Guid> ids) { }
        public void Clear() { }
    }
}
