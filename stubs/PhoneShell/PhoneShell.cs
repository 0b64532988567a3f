// Stand-in for the phone's telnet shell and its package tool th: not the phone's code. It listens
// on 127.0.0.1:23 and runs each line a connection sends: a .bat script with its argument (%1),
// sleep, echo and th, with '>' writing a command's output to a file. th works on a folder that
// stands for the phone's storage (the program's argument), with PhoneMemory and SDCard in it.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

public static class PhoneShell
{
    private static String storage;

    public static async Task Main(String[] args) {
        storage = Path.GetFullPath(args.Length > 0 ? args[0] : "phone");
        var listener = new TcpListener(IPAddress.Loopback, 23);
        listener.Start();
        Console.WriteLine("Phone shell on 127.0.0.1:23, phone storage in " + storage);
        while (true) {
            _ = Session(await listener.AcceptTcpClientAsync());
        }
    }

    private static async Task Session(TcpClient client) {
        using (client) {
            var reader = new StreamReader(client.GetStream());
            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            String line;
            try {
                while ((line = await reader.ReadLineAsync()) != null) {
                    try {
                        await Run(line, writer);
                    } catch (Exception e) when (!(e is IOException)) {
                        await writer.WriteLineAsync(e.Message);
                    }
                }
            } catch (IOException) { }
        }
    }

    private static async Task Run(String line, TextWriter output) {
        int redirect = line.IndexOf('>');
        if (redirect >= 0) {
            var text = new StringWriter();
            await Run(line.Substring(0, redirect), text);
            File.WriteAllText(HostPath(line.Substring(redirect + 1).Trim().Trim('"')), text.ToString());
            return;
        }
        String[] words = Regex.Matches(line, "\"[^\"]*\"|\\S+").Select(word => word.Value.Trim('"')).ToArray();
        if (words.Length == 0) {
            return;
        }
        if (words[0].EndsWith(".bat")) {
            foreach (String step in File.ReadAllText(HostPath(words[0])).Split("\n\r")) {
                await Run(step.Replace("%1", words.Length > 1 ? words[1] : ""), output);
            }
        } else if (words[0] == "sleep") {
            await Task.Delay(int.Parse(words[1]) * 1000);
        } else if (words[0] == "echo") {
            await output.WriteLineAsync(line.Trim().Substring(4).Trim());
        } else if (words[0] == "th") {
            await output.WriteLineAsync(Th(HostPath(words[1]), words[2]));
        } else {
            await output.WriteLineAsync("'" + words[0] + "' is not recognized as an internal or external command.");
        }
    }

    private static String HostPath(String path) {
        return path.Replace('\\', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// -u removes the package's app from both places; -di and -dis extract the package into phone
    /// memory or onto the SD card once it opens as a zip holding WMAppManifest.xml.
    /// </summary>
    private static String Th(String package, String flag) {
        String app = Path.GetFileNameWithoutExtension(package);
        if (flag == "-u") {
            foreach (String place in new[] { "PhoneMemory", "SDCard" }) {
                String installed = Path.Combine(storage, place, app);
                if (Directory.Exists(installed)) {
                    Directory.Delete(installed, true);
                }
            }
            return "Uninstalled " + app;
        }
        if (flag != "-di" && flag != "-dis") {
            return "Error: unknown flag " + flag;
        }
        String target = Path.Combine(storage, flag == "-dis" ? "SDCard" : "PhoneMemory", app);
        try {
            using (ZipArchive xap = ZipFile.OpenRead(package)) {
                if (xap.GetEntry("WMAppManifest.xml") == null) {
                    return "Error: no WMAppManifest.xml in " + package;
                }
                xap.ExtractToDirectory(target, true);
            }
            return "Installed " + app + " into " + target;
        } catch (Exception e) {
            return "Error: " + e.Message;
        }
    }
}
