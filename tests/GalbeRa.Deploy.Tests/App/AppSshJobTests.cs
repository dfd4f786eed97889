using GalbeRa.Deploy.Modules.Keys;
using GalbeRa.Deploy.Modules.Sites;

namespace GalbeRa.Deploy.Tests.App;

// A site added over SSH with its host key scanned and pinned, and its SSH access tested, against Debian's sshd.
[Collection("deploy")]
public sealed class AppSshJobTests
{
    [Fact]
    public async Task A_site_is_added_with_its_host_key_pinned_and_its_ssh_access_tested()
    {
        using var sshd = await LocalSshd.StartAsync();
        await using var app = await DesktopApp.StartAsync();

        // The key the sshd accepts, imported into the app's vault, as the keys page imports one.
        var keys = app.Page<KeysViewModel>("keys");
        var importing = keys.ImportAsync();
        var import = await app.DialogAsync<KeyEditorViewModel>();
        import.Name = "deploy-sshd";
        import.ImportPath = Path.Combine(Path.GetDirectoryName(sshd.HostKey)!, "cle");
        await import.RunAsync();
        Assert.Empty(import.Problems);
        import.FinishCommand.Execute(null);
        await importing;

        var sites = app.Page<SitesViewModel>("sites");
        var adding = sites.AddAsync();
        var editor = await app.DialogAsync<SiteEditorViewModel>();
        editor.Name = "Essai SSH";
        editor.Address = app.Site.BaseAddress;
        editor.IsSsh = true;
        editor.SshHost = "127.0.0.1";
        editor.SshPort = sshd.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        editor.SshUser = "deploy";

        // An SSH site without a key is refused.
        editor.SaveCommand.Execute(null);
        Assert.NotEmpty(editor.Problems);
        editor.KeyId = "deploy-sshd";

        var reading = editor.ReadHostKeyAsync();
        // The confirmation shows the scanned key, its type included.
        Assert.Contains("ssh-ed25519", await app.AnswerAsync(confirm: true));
        await reading;
        // The host key file reads "type base64 comment". The pinned key must end with that base64
        // field.
        Assert.Equal((await File.ReadAllTextAsync(sshd.HostKey)).Split(' ')[1], editor.HostKey?.Split(' ')[^1]);

        await editor.TestSshAsync();
        Assert.Equal(Tone.Success, editor.SshTone);

        editor.SaveCommand.Execute(null);
        Assert.Empty(editor.Problems);
        await adding;
        var site = sites.Rows.Single(r => r.Name == "Essai SSH").Site;
        // The saved site keeps both the chosen key id and the pinned host key.
        Assert.Equal(("deploy-sshd", editor.HostKey), (site.KeyId, site.HostKey));
    }
}
