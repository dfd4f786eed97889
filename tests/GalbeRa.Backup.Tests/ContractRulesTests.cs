using System.Globalization;
using GalbeRa.Backup.Contracts;
using GalbeRa.Backup.Domain.Security;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.Tests;

// The rules of Domain, Contracts and Resources that every IPC command and the console's messages rest on.
public sealed class ContractRulesTests
{
    /// <summary>
    /// Texts are read in a fixed culture so the expected strings don't depend on the machine's UI
    /// culture.
    /// </summary>
    static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");

    // A refused command shows the code's user text, with the detail after ": " kept in parentheses; unknown codes and
    // sentences are shown as they are.
    [Fact]
    public void ServiceText_translates_codes_through_the_resource()
    {
        // As this pair shows, the resource key is the code with an Error_ prefix and its dots as
        // underscores.
        string denied = Strings.ResourceManager.GetString("Error_core_access_denied", English)!;
        Assert.False(string.IsNullOrWhiteSpace(denied));
        Assert.Equal(denied, ServiceText.Translate("core.access.denied", English));
        Assert.Equal(denied + " (group S-1-5-32-544)", ServiceText.Translate("core.access.denied: group S-1-5-32-544", English));
        // Text that is only white space becomes the generic invalid-request text, not an empty
        // message.
        Assert.Equal(Strings.ResourceManager.GetString("Error_invalid_request", English), ServiceText.Translate(" ", English));
        // A code with no resource entry comes back unchanged, so an unknown code still shows
        // something.
        Assert.Equal("no.such-code.here", ServiceText.Translate("no.such-code.here", English));
        // A message is split on "\n" and each line is translated on its own. The lines are joined
        // with Environment.NewLine. A plain sentence containing ": " is left as it is.
        Assert.Equal("Disk full: try later" + Environment.NewLine + denied + " (x)",
            ServiceText.Message("Disk full: try later\ncore.access.denied: x", English));
    }

    // Français chosen in the console (fr, resolved to fr-CA) reads the fr satellite, English the neutral texts; each French
    // entry has the neutral entry's placeholders in the same order, so no format of a translated text throws or swaps its values.
    [Fact]
    public void Strings_answer_in_French_under_fr_CA_and_in_English_under_en()
    {
        CultureInfo french = InterfaceLanguages.Resolve("fr", English);
        Assert.Equal("fr-CA", french.Name);
        // CurrentUICulture is ambient to this thread, so it is restored in finally and other tests
        // don't read French.
        CultureInfo previous = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = french;
            Assert.Equal("Paramètres", Strings.Page_Settings);
            CultureInfo.CurrentUICulture = English;
            Assert.Equal("Settings", Strings.Page_Settings);
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
        Assert.Equal("Accès refusé. Votre compte n'est pas autorisé à effectuer cette action.", ServiceText.Translate("core.access.denied", french));
        Assert.Equal("Access denied. Your account is not allowed to do this.", ServiceText.Translate("core.access.denied", English));

        // tryParents is false so that a missing French entry isn't filled in from the neutral set,
        // which would hide it from the key comparison.
        var neutral = Strings.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, false)!.Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(e => (string)e.Key, e => (string)e.Value!);
        var translated = Strings.ResourceManager.GetResourceSet(CultureInfo.GetCultureInfo("fr"), true, false)!.Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(e => (string)e.Key, e => (string)e.Value!);
        // Both cultures must have exactly the same keys.
        Assert.Equal(neutral.Keys.Order(), translated.Keys.Order());
        // Placeholders are compared as an ordered sequence. "{0} of {1}" gives "{0} {1}", so a
        // translation written "{1} de {0}" fails.
        static string Placeholders(string text) => string.Join(' ', System.Text.RegularExpressions.Regex.Matches(text, @"\{[^}]*\}").Select(m => m.Value));
        // The assertion lists the offending keys, so a failure names them.
        Assert.Empty(neutral.Where(e => Placeholders(e.Value) != Placeholders(translated[e.Key])).Select(e => e.Key));
    }

    // The printed recovery code reads back to the same key, typed loosely; a wrong check character is refused.
    [Fact]
    public void RecoveryCode_round_trips_and_refuses_a_wrong_check()
    {
        // Values are i * 7 for i = 1..32, so 7..224, all fitting in a byte.
        byte[] key = Enumerable.Range(1, 32).Select(i => (byte)(i * 7)).ToArray();
        string code = RecoveryCode.Format(key);
        Assert.Equal(14, code.Split('-').Length);
        Assert.Equal(key, RecoveryCode.Parse(code));
        // Parsing ignores case. It accepts spaces for dashes and reads 'o' as 0 and 'l' as 1.
        Assert.Equal(key, RecoveryCode.Parse(code.ToLowerInvariant().Replace('-', ' ').Replace('0', 'o').Replace('1', 'l')));

        char last = code[^1];
        // The last character is moved to a neighbouring value of the same kind, so only the check
        // fails, not the alphabet.
        string wrong = code[..^1] + (last == 'Z' ? 'Y' : (char)(last == '9' ? 'A' : last + 1));
        Assert.Null(RecoveryCode.Parse(wrong));
        // A code that is too short or too long is refused, not padded or trimmed.
        Assert.Null(RecoveryCode.Parse(code[..^2]));
        Assert.Null(RecoveryCode.Parse(code + "U"));
    }

    // Which role may do what: operators view, back up and restore; only administrators manage; a command open to
    // every role (Permission.None) is open to operators too; no role, nothing.
    [Fact]
    public void RolePermissions_grant_each_role_its_share()
    {
        // Administrator must hold every permission and None must hold none, including any
        // permission added later.
        foreach (Permission permission in Enum.GetValues<Permission>())
        {
            Assert.True(RolePermissions.Allows(AppRole.Administrator, permission));
            Assert.False(RolePermissions.Allows(AppRole.None, permission));
        }
        Assert.True(RolePermissions.Allows(AppRole.Operator, Permission.RunBackup));
        Assert.True(RolePermissions.Allows(AppRole.Operator, Permission.Restore));
        Assert.False(RolePermissions.Allows(AppRole.Operator, Permission.ManageKeys));
        Assert.False(RolePermissions.Allows(AppRole.Operator, Permission.ManageSettings));
        Assert.True(RolePermissions.Allows(AppRole.Operator, Permission.None));
        Assert.True(RolePermissions.Allows(AppRole.Operator, Permission.ServiceView));
        Assert.False(RolePermissions.Allows(AppRole.Operator, Permission.ServerAdmin));
    }
}
