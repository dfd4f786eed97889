using GalbeRa.Deploy.Api;
using GalbeRa.Deploy.Contracts;
using GalbeRa.Deploy.Desktop;
using GalbeRa.Deploy.Providers.Transports;

namespace GalbeRa.Deploy.Tests;

// The desktop app's site operations over the API client against the stand-in: probe, catalog, sheets and media,
// statistics, database and geolocation; the updater's check and download.
public sealed class SiteProviderTests
{
    // A 1 x 1 PNG.
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    [Fact]
    public async Task A_site_is_probed_listed_and_its_sheet_statistics_and_database_edited()
    {
        var token = TokenStore.Generate();
        await using var running = await DeployProgram.StartSiteAsync(TokenStore.Hash(token));
        var site = new Site { Id = "essai", Name = "Essai", Address = running.BaseAddress };
        var tokens = new Tokens(token);

        Assert.Equal(new SiteProbeResult(SiteReachability.Reachable, TokenState.Accepted, 0), await new HttpSiteProbe(tokens).ProbeAsync(site));
        Assert.Equal(TokenState.Refused, (await new HttpSiteProbe(new Tokens("autre")).ProbeAsync(site)).Token);

        await DeployProgram.PublishAsync(running.BaseAddress, token, "Essai.Fiche", "1.0.0", validate: false);
        var catalog = new SiteCatalog(tokens);
        Assert.Equal(VersionStates.Pending, Assert.Single(await catalog.ListAsync(site)).Latest.State);
        Assert.Equal("1.0.0", (await catalog.ValidateAsync(site, "Essai.Fiche", "1.0.0", Channels.Stable)).FixedAddressVersion);
        await Assert.ThrowsAsync<ArgumentException>(() => catalog.WithdrawAsync(site, "Essai.Fiche", "1.0.0", " "));

        // What an installed 0.9.0 is offered, and a download that does not match what the site announced.
        using var updates = new UpdateClient("Essai.Fiche", new UpdateClientOptions { BaseAddress = running.BaseAddress });
        var check = await updates.CheckForUpdateAsync(new Version(0, 9, 0));
        Assert.True(check.Available);
        var tampered = await Assert.ThrowsAsync<UpdateVerificationException>(() => updates.DownloadAsync(check.Version! with { Sha256 = new string('0', 64) }));
        Assert.Contains("SHA-256", tampered.Message);

        // Sheets and statistics come with the server's database.
        var content = new SiteContent(tokens);
        ISiteDatabase database = content;
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        Assert.False((await content.GetFeaturesAsync(site)).Sheets);
        Assert.Null(await content.GetAsync(site, today, today, null));
        Assert.True((await database.SetAsync(site, new DatabaseSettings { Engine = DatabaseEngines.Sqlite })).Available);
        Assert.True((await content.GetFeaturesAsync(site)).Sheets);
        Assert.NotNull(await content.GetAsync(site, today.AddDays(-7), today, "Essai.Fiche"));

        var sheet = new CatalogSheet { French = new CatalogTexts { Name = "Fiche d'essai", ShortDescription = "Essai." }, Category = "Outils" };
        var saved = await content.SaveAsync(site, new SheetUpload("Essai.Fiche", "1.0.0", sheet,
            new ReleaseNotes { Version = "1.0.0", French = "Première version." }, new IconChange(IconChoice.Replace, Png),
            [new ScreenshotUpload(null, Png), new ScreenshotUpload(null, Png)]));
        Assert.Equal("Fiche d'essai", saved.French?.Name);
        Assert.NotNull(saved.Icon);
        Assert.Equal(2, saved.Screenshots?.Count);
        Assert.Equal(Png, await content.GetImageAsync(site, saved.Screenshots![1]));
        saved = await content.SaveAsync(site, new SheetUpload("Essai.Fiche", "1.0.0", saved, null, new IconChange(IconChoice.Remove),
            [new ScreenshotUpload(saved.Screenshots[1].Id, null)]));
        Assert.Null(saved.Icon);
        Assert.Equal(Assert.Single(saved.Screenshots!).Id, saved.Screenshots![0].Id);

        Assert.False((await database.GetGeolocationAsync(site)).Available);
        var refused = await Assert.ThrowsAsync<DeployApiException>(() => new DeployApiClient(running.BaseAddress).SendGeolocationAsync(new MemoryStream(Png), token));
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, refused.Status);
        Assert.Null((await database.RemoveAsync(site)).Engine);
    }

    private sealed class Tokens(string token) : ISiteTokenSecret
    {
        public string? Read(string siteId) => token;
    }
}
