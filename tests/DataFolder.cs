using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Points LocalApplicationData, and so NotesAccount.Home, at a fresh temporary folder before the
/// program's code first reads it, so no test touches the user's notes, and starts the account
/// service stand-in. The store is static, one per
/// AppDomain: a second device is a second AppDomain made over its own folder.
/// </summary>
public sealed class DataFolder
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "notesinbox-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The stand-in account service on a free loopback port, which NOTESINBOX_ACCOUNTS_URL points
    /// the program at.
    /// </summary>
    public static AccountServer Server;

    public DataFolder()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start(); var port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        var prefix = "http://127.0.0.1:" + port + "/accounts/api/native/";
        Server = new AccountServer(prefix);
        Server.Start();
        Environment.SetEnvironmentVariable("NOTESINBOX_ACCOUNTS_URL", prefix);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "device-1"));
        if (!NotesAccount.Home.StartsWith(Root, StringComparison.Ordinal))
            throw new InvalidOperationException("The notes folder is not the tests' own: " + NotesAccount.Home);
    }

    /// <summary>
    /// A new AppDomain whose LocalApplicationData is another folder, with T made inside it.
    /// </summary>
    public static T OtherDevice<T>(string name) where T : Device
    {
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, name));
        try
        {
            var domain = AppDomain.CreateDomain(name, null, AppDomain.CurrentDomain.SetupInformation);
            var device = (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
            // The folder is read once per domain, so it is fixed now, before the variable goes back.
            if (!device.Home.StartsWith(Path.Combine(Root, name), StringComparison.Ordinal))
                throw new InvalidOperationException("The second device's folder is wrong: " + device.Home);
            return device;
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }
}

[CollectionDefinition("store")]
public sealed class StoreCollection : ICollectionFixture<DataFolder> { }

/// <summary>
/// The program as it runs on another device: made by DataFolder.OtherDevice, called across domains.
/// </summary>
public abstract class Device : MarshalByRefObject
{
    public string Home { get { return NotesAccount.Home; } }
}
