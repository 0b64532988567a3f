using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FullmoonStore;
using FullmoonStoreWP81;
using Windows.Storage;
using Xunit;

public class InstallerTests
{
    /// <summary>
    /// Static, so every test shares the one storage folder that the shell was started with; the
    /// Guid keeps separate runs apart.
    /// </summary>
    private static readonly String Phone = Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid());
    private readonly List<String> shown = new List<String>();
    private readonly Installer installer = new Installer();

    // Starts the stand-in phone shell on 127.0.0.1:23 once for all tests.
    static InstallerTests() {
        _ = PhoneShell.Main(new[] { Phone });
    }

    public InstallerTests() {
        installer.output = new Action<String>(message => { lock (shown) shown.Add(message); });
    }

    private static Task<StorageFile> Package(String name, Boolean withManifest) {
        // Each package gets its own folder, so a file name, and with it the app folder name th
        // derives from it, can repeat across runs.
        String path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), name + ".xap");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (withManifest) {
            using (ZipArchive xap = ZipFile.Open(path, ZipArchiveMode.Create)) {
                xap.CreateEntry("WMAppManifest.xml");
                xap.CreateEntry("App.dll");
            }
        } else {
            File.WriteAllText(path, "not a package");
        }
        return StorageFile.GetFileFromPathAsync(path);
    }

    [Theory]
    [InlineData(false, "PhoneMemory", "SDCard")]
    [InlineData(true, "SDCard", "PhoneMemory")]
    public async Task InstallsIntoTheChosenStorage(Boolean sd, String place, String otherPlace) {
        // Putting the place into the name keeps the two cases from sharing an app folder.
        String app = "Good" + place;
        // A confirmation file left by an earlier run that was cancelled and finished later.
        Directory.CreateDirectory(Path.Combine("LocalState", "xapInstallers"));
        File.WriteAllText(Path.Combine("LocalState", "xapInstallers", app + ".txt"), "All done");
        Assert.True(await installer.InstallApp(await Package(app, true), sd));

        Assert.Contains("Installation done", shown);
        Assert.True(File.Exists(Path.Combine(Phone, place, app, "App.dll")));
        // The app must be missing from the storage that was not chosen.
        Assert.False(Directory.Exists(Path.Combine(Phone, otherPlace, app)));
        // The stale confirmation file for this app, and anything else starting with its name, must
        // be gone afterwards.
        Assert.Empty(Directory.GetFiles(Path.Combine("LocalState", "xapInstallers"), app + "*"));
    }

    [Fact]
    public async Task RefusesAPackageThatIsNotAZip() {
        // A text file that is not a zip must make InstallApp return false and report the failure.
        Assert.False(await installer.InstallApp(await Package("Text", false)));

        Assert.Contains("Installation failed", shown);
    }

    // The second case is the phone's shell closing the connection before the command is sent.
    [Theory]
    [InlineData("Command sent..", true)]
    [InlineData("Telnet Connected", false)]
    public async Task CancelOrALostConnectionEndsAnInstallAsTerminated(String trigger, Boolean cancel) {
        // This handler replaces the one set in the constructor; on the trigger message it either
        // cancels or closes the telnet connection directly.
        installer.output = new Action<String>(message => {
            lock (shown) shown.Add(message);
            if (message == trigger && cancel) installer.Cancel();
            else if (message == trigger) installer.telnetClient.Disconnect();
        });

        // WaitAsync makes a hang fail with TimeoutException after 30 seconds instead of blocking
        // the run.
        Assert.False(await installer.InstallApp(await Package("Cancelled" + cancel, true)).WaitAsync(TimeSpan.FromSeconds(30)));

        Assert.Contains("Request terminated", shown);
        Assert.DoesNotContain("Installation done", shown);
    }

    [Fact]
    public async Task ASecondInstallEndsTheFirstAndStillInstalls() {
        // Asynchronous continuations keep the test from resuming inside the output callback, on
        // the installer's own call path.
        var sent = new TaskCompletionSource<Boolean>(TaskCreationOptions.RunContinuationsAsynchronously);
        installer.output = new Action<String>(message => {
            lock (shown) shown.Add(message);
            if (message == "Command sent..") sent.TrySetResult(true);
        });
        StorageFile second = await Package("Second", true);

        // The first install is not awaited; the second only starts after the first has sent its
        // command.
        Task<Boolean> first = installer.InstallApp(await Package("First", true));
        await sent.Task;
        Assert.True(await installer.InstallApp(second).WaitAsync(TimeSpan.FromSeconds(30)));
        // The overtaken install must report false.
        Assert.False(await first.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task SendCommandShowsRepliesWithALetterOrDigit() {
        await installer.SendCommand("echo hello", true);
        // A reply such as "-- ---" has no letter or digit, so it must not reach shown.
        await installer.SendCommand("echo -- ---", true);

        Assert.Contains("hello", shown);
        Assert.DoesNotContain("-- ---", shown);
    }

    [Fact]
    public async Task TelnetClientRefusesNegotiationAndKeepsItOutOfTheText() {
        // Port 0 lets the system pick a free port.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        // The default token is never cancelled, so only Disconnect ends this client.
        var client = new TelnetClient(TimeSpan.FromSeconds(3), default);
        var lines = new List<String>();
        var second = new TaskCompletionSource<Boolean>();
        client.MessageReceived += (sender, line) => { lines.Add(line); if (lines.Count == 2) second.SetResult(true); };

        await client.ConnectAsync("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port);
        using (TcpClient connection = await server.AcceptTcpClientAsync()) {
            NetworkStream stream = connection.GetStream();
            // "one" CR LF, then "tw" with IAC DO 1 inside it, then IAC WILL 3, then "o" CR LF;
            // with the negotiation removed, the lines read "one" and "two".
            await stream.WriteAsync(new byte[] { (byte)'o', (byte)'n', (byte)'e', 13, 10, 255, 253, 1, (byte)'t', (byte)'w', 255, 251, 3, (byte)'o', 13, 10 });
            byte[] answer = new byte[6];
            // This waits for both 3-byte refusals before checking them.
            await stream.ReadExactlyAsync(answer);
            await second.Task.WaitAsync(TimeSpan.FromSeconds(5));

            // DO 1 is refused with WONT 1 and WILL 3 with DONT 3.
            Assert.Equal(new byte[] { 255, 252, 1, 255, 254, 3 }, answer);
            Assert.Equal(new[] { "one", "two" }, lines);
        }
        client.Disconnect();
        server.Stop();
    }
}
