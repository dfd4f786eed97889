// Stand-in for a Proxmox Backup Server (the Pbs module's back end), for tests and the Linux run where no real PBS
// is at hand. It answers what the module sends, over plain http (PbsConnection.PlainForTests): the REST api2/json
// routes (version, admin/datastore, snapshots list and forget, access/ticket; API token or ticket + CSRF checked),
// and the backup and reader protocols (HTTP/1.1 Upgrade answered 101, then HTTP/2 on the same connection). What it
// is sent is checked as PBS checks it and kept in a folder laid out as a PBS datastore.
//
//   dotnet run --project stubs/pbs -- --urls http://127.0.0.1:8007 --data <folder>
//       [--datastore <name>]... [--token user@realm!name:secret]... [--user user@realm:password]...
//
// In-process: PbsStandIn.StartAsync(folder, options) binds (port 0 by default) and is stopped by DisposeAsync.
using System.Runtime.InteropServices;

namespace GalbeRa.Stubs.Pbs;

internal static class Program
{
    public static async Task<int> Main( string[] args )
    {
        PbsStandInOptions options = new() { Log = line => Console.WriteLine( $"{DateTime.Now:HH:mm:ss} {line}" ) };
        string data = "pbs-data";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            string value = args[i + 1];
            int colon = value.IndexOf( ':', StringComparison.Ordinal );
            switch (args[i])
            {
                case "--urls": options.Url = value; break;
                case "--data": data = value; break;
                case "--datastore": options.Datastores.Add( value ); break;
                case "--token" when colon > 0: options.Tokens[value[..colon]] = value[(colon + 1)..]; break;
                case "--user" when colon > 0: options.Passwords[value[..colon]] = value[(colon + 1)..]; break;
                default:
                    Console.Error.WriteLine( $"unknown option {args[i]} {value}" );
                    return 2;
            }
        }

        if (options.Tokens.Count == 0 && options.Passwords.Count == 0)
        {
            options.Tokens["root@pam!galbera"] = "galbera";
            options.Passwords["root@pam"] = "galbera";
        }

        await using PbsStandIn server = await PbsStandIn.StartAsync( data, options );
        Console.WriteLine( $"PBS stand-in on {server.Address}, data in {Path.GetFullPath( data )}; tokens: "
            + string.Join( ", ", options.Tokens.Keys ) + "; users: " + string.Join( ", ", options.Passwords.Keys ) );

        TaskCompletionSource stop = new();
        using PosixSignalRegistration interrupt = PosixSignalRegistration.Create( PosixSignal.SIGINT, Stop );
        using PosixSignalRegistration terminate = PosixSignalRegistration.Create( PosixSignal.SIGTERM, Stop );
        await stop.Task;
        return 0;

        void Stop( PosixSignalContext context )
        {
            context.Cancel = true;
            stop.TrySetResult();
        }
    }
}
