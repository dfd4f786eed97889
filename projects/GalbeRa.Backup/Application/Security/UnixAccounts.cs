using System.Globalization;

namespace GalbeRa.Backup.Application.Security;

/// <summary>
/// Les comptes Unix, sous la forme de SID que le reste du service attend : un utilisateur vaut <c>S-1-22-1-uid</c>
/// et un groupe <c>S-1-22-2-gid</c> (la convention de Samba) ; root tient lieu des administrateurs locaux
/// (<c>S-1-5-32-544</c>), élevé. Lus dans <c>/etc/passwd</c> et <c>/etc/group</c>.
/// </summary>
public static class UnixAccounts
{
    public const string UserPrefix = "S-1-22-1-";
    public const string GroupPrefix = "S-1-22-2-";

    /// <summary>L'appelant d'un uid, avec son groupe principal et ses groupes secondaires.</summary>
    public static CallerIdentity Caller(uint uid)
    {
        // passwd fields are name:pw:uid:gid:…, so Length > 3 guards the gid read below.
        var user = Entries("/etc/passwd").FirstOrDefault(e => e.Length > 3 && e[2] == uid.ToString(CultureInfo.InvariantCulture));
        // An unknown uid keeps its number as its name and gets no primary group.
        var name = user?[0] ?? uid.ToString(CultureInfo.InvariantCulture);
        var groups = new List<string>();
        if (user is not null)
        {
            groups.Add(GroupPrefix + user[3]);
        }
        // The fourth field of /etc/group is a comma-separated member list, matched by name and
        // case-sensitively.
        foreach (var group in Entries("/etc/group").Where(g => g.Length > 3 && g[3].Split(',').Contains(name, StringComparer.Ordinal)))
        {
            // This avoids listing the primary group twice when the user is also a named member.
            if (!groups.Contains(GroupPrefix + group[2]))
            {
                groups.Add(GroupPrefix + group[2]);
            }
        }
        if (uid == 0)
        {
            // root also gets the local Administrators SID, which access rules check like on
            // Windows.
            groups.Add("S-1-5-32-544");
        }
        return new CallerIdentity(Environment.MachineName + "\\" + name, UserPrefix + uid.ToString(CultureInfo.InvariantCulture), groups, [], uid == 0);
    }

    /// <summary>Le SID d'un groupe, puis d'un utilisateur, de ce nom ; null s'il n'en existe pas.</summary>
    public static string? Sid(string name)
    {
        // A domain prefix is dropped: "MACHINE\bob" looks up "bob", and a name without '\' stays
        // whole.
        var leaf = name[(name.LastIndexOf('\\') + 1)..];
        // Groups are searched first, so a group and a user with the same name resolve to the group
        // SID.
        return Entries("/etc/group").FirstOrDefault(g => g.Length > 2 && g[0] == leaf) is { } group
            ? GroupPrefix + group[2]
            : Entries("/etc/passwd").FirstOrDefault(u => u.Length > 2 && u[0] == leaf) is { } user
                ? UserPrefix + user[2]
                : null;
    }

    private static IEnumerable<string[]> Entries(string file)
    {
        if (!File.Exists(file))
        {
            return [];
        }
        // Blank lines and lines starting with '#' are skipped; other lines are split on ':'
        // without checking the field count.
        return File.ReadLines(file).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split(':'));
    }
}
