// Does the part of the phone page that creates an Installer and calls it.
using System;
using FullmoonStoreWP81;
using Windows.Storage;

// Exit code 2 marks a usage error, 1 a failed install and 0 success.
if (args.Length == 0) {
    Console.WriteLine("usage: <package.xap> [sd] | send \"<command>\"");
    return 2;
}
var installer = new Installer();
installer.output = new Action<String>(Console.WriteLine);
installer.progress = new Action<Boolean>(shown => Console.WriteLine(shown ? "[loader shown]" : "[loader hidden]"));
if (args[0] == "send" && args.Length > 1) {
    await installer.SendCommand(args[1], true);
    return 0;
}
Console.CancelKeyPress += (sender, e) => {
    // Cancel keeps Ctrl+C from killing the process, so installer.Cancel can end the install and
    // InstallApp still returns its result.
    e.Cancel = true;
    installer.Cancel();
};
StorageFile file = await StorageFile.GetFileFromPathAsync(args[0]);
return await installer.InstallApp(file, args.Length > 1 && args[1] == "sd") ? 0 : 1;
