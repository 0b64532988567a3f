/*
 * Installs an XAP package by writing a small batch script into the app's local xapInstallers
 * folder and asking a telnet server on the same device to run it. InstallApp builds the script and
 * its command line. SendCommand opens a fresh TelnetClient for each call and sends that command.
 * InstallApp then polls the folder for the confirmation file the script writes last, and shows the
 * script's output file each second. One shared CancellationTokenSource and one current client are
 * replaced on every send, so starting an install ends any earlier one's polling; progress and text
 * reach the caller only through the two Delegate fields.
 */
using FullmoonStore;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Storage.Pickers;
using System.Threading.Tasks;
using System.Threading;
using System.Text.RegularExpressions;

namespace FullmoonStoreWP81
{
    public class Installer
    {
        /// <summary>
        /// Called through DynamicInvoke with a single string for every status line and received
        /// message; a delegate with any other parameter list fails when it is called, not when it
        /// is assigned.
        /// </summary>
        public Delegate output = null;
        /// <summary>
        /// Called through DynamicInvoke with true when an install starts and false when it ends.
        /// </summary>
        public Delegate progress = null;
        /// <summary>
        /// The connection currently in use; each SendCommand disconnects, disposes and replaces it,
        /// so a stored reference can point at an older client.
        /// </summary>
        public TelnetClient telnetClient = null;
        /// <summary>
        /// Set on the first InstallApp call; the path and delete helpers read it and so need an
        /// install to have run first.
        /// </summary>
        private StorageFolder LocalData = null;
        /// <summary>
        /// Shared by Cancel, SendCommand, ShowInstallationOutPut and the polling loop; SendCommand
        /// swaps in a new instance on each call, so the field always means the newest request.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Last non-empty contents read from the output file; it is reset at each install and
        /// decides success.
        /// </summary>
        private String latestMessage = "";

        /// <summary>
        /// Returns true only when the wait ends with the confirmation file rather than a cancel,
        /// and the last output read holds no error text.
        /// </summary>
        public async Task<Boolean> InstallApp(StorageFile XAPFile, bool InstallInSDCard = false) {
            showLoader(true);
            latestMessage = "";
            if (LocalData == null) {
                this.LocalData = await ApplicationData.Current.LocalFolder.CreateFolderAsync("xapInstallers", CreationCollisionOption.OpenIfExists);
            }

            Boolean success = false;
            TelnetClient client = this.telnetClient;


            // The flag reaches the script as its %1 argument in the second th call.
            String InstallationFlag = "-di";
            if (InstallInSDCard) {
                InstallationFlag = "-dis";
            }
            // For App.xap these are App.bat, App.txt and AppOutput.txt, all in the local folder,
            // so two packages with the same base name share files.
            string InstallationBatFileName = Path.GetFileNameWithoutExtension(XAPFile.Name) + ".bat";
            string InstallationConfirmationFile = Path.GetFileNameWithoutExtension(XAPFile.Name) + ".txt";
            string InstallationOutputFile = Path.GetFileNameWithoutExtension(XAPFile.Name) + "Output.txt";

            // A cancelled run's script can still finish later and leave its files, which would end
            // this run's poll at once, so they go before the new script is written.
            await DeleteInstallationConfirmFileByXAP(XAPFile.Path);

            // ReplaceExisting starts from an empty file, so the append below writes exactly this
            // script.
            StorageFile InstallationFile = await this.LocalData.CreateFileAsync(InstallationBatFileName, CreationCollisionOption.ReplaceExisting);
       
            if (InstallationFile != null) {
                // The script runs th on the package with -u, waits three seconds, runs th again
                // with the flag and sends its stdout to the output file, then writes the
                // confirmation file last so that its existence marks the end.
                String InstallationFileContent = "th \"" + XAPFile.Path + "\" -u\n\r";
                InstallationFileContent += "sleep 3\n\r";
                InstallationFileContent += "th \"" + XAPFile.Path + "\" %1> \"" + this.LocalData.Path + "\\" + InstallationOutputFile + "\"\n\r";
                InstallationFileContent += "echo \"All done\"> \"" + this.LocalData.Path + "\\" + InstallationConfirmationFile + "\"";
                await FileIO.AppendTextAsync(InstallationFile, InstallationFileContent);

                string InstallationFilePath = InstallationFile.Path;


                // Example: "<local>\App.bat" -di, with the script path quoted so spaces in it stay
                // one argument.
                string InstallationCommand = "\"" + InstallationFilePath + "\" " + InstallationFlag;
                try {
                    // Cancelling the old source before SendCommand replaces it breaks the polling
                    // loop of any install still waiting and signals the token held by the old
                    // client.
                    cancellationTokenSource.Cancel();
                } catch (Exception e) { }
                Task sending = SendCommand(InstallationCommand);
                // SendCommand replaces the source and the client before its first wait, so this
                // install polls against its own token and later disconnects its own client.
                CancellationToken token = cancellationTokenSource.Token;
                client = this.telnetClient;
                await sending;

                // The output name is bare because ShowInstallationOutPut looks it up inside
                // LocalData, while the confirmation path is absolute because GetFileFromPathAsync
                // takes a full path.
                string InstallerOutputPath = this.GetInstallationOutputFileByXAP(XAPFile.Path);
                string InstallerConfirmPath = this.GetInstallationConfirmFileByXAP(XAPFile.Path);
                bool InstallationConfirmation = false;
            

                // A first check before the loop lets a script that already finished during the
                // send skip the one-second wait.
                try {
                    StorageFile Confirm = await StorageFile.GetFileFromPathAsync(InstallerConfirmPath);
                    if (Confirm != null) {
                        InstallationConfirmation = true;
                    }
                } catch (Exception e) { }
                // Polls once a second until the confirmation file appears or the request is
                // cancelled: by Cancel, by a later install or by a failed connect or send.
                while (!InstallationConfirmation) {
                    if (token.IsCancellationRequested) {
                        break;
                    }
                    await ShowInstallationOutPut(InstallerOutputPath);
                    await Task.Delay(1000);
                    try {
                        StorageFile Confirm = await StorageFile.GetFileFromPathAsync(InstallerConfirmPath);
                        if (Confirm != null) {
                            InstallationConfirmation = true;
                        }
                    } catch (Exception e) { }
                }
                // One more read after the loop picks up what the script wrote after the last poll,
                // so latestMessage holds the final output.
                await ShowInstallationOutPut(InstallerOutputPath);

                // A cancelled request is reported as terminated and fails.
                // The result is judged only from the last non-empty read of the output file. Any
                // "error" or "failed" text, in any case, counts as failure. If nothing was ever
                // read, latestMessage stays empty and the install is reported as done.
                if (token.IsCancellationRequested) {
                    showOutput("Request terminated");
                } else if (latestMessage != null && (latestMessage.ToLower().Contains("error") || latestMessage.ToLower().Contains("failed"))) {
                    showOutput("Installation failed");
                } else {
                    success = true;
                    showOutput("Installation done");
                }
            }
            // If the script file was null, SendCommand never ran, so this is the earlier client,
            // or null on a first call.
            client.Disconnect();

            // Removes the script, its output and its confirmation file for this package.
            showOutput("Cleaning temp files..");
            await DeleteInstallationConfirmFileByXAP(XAPFile.Path);
            
            showLoader(false);
            return success;
        }


        /// <summary>
        /// Cancels the newest request's source, which is the token a running install captured, so
        /// its loop stops within about a second and is reported as terminated.
        /// </summary>
        public void Cancel() {
            cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Each call builds a new token source and a new client, and tears down any earlier client
        /// first. The 3-second value and the token go to TelnetClient. Connection errors are reported
        /// through output and cancel this call's token, never thrown to the caller.
        /// </summary>
        public async Task SendCommand(String command, Boolean closeAfterCommand = false) {
            cancellationTokenSource = new CancellationTokenSource();
            // Kept as a local so the catch below cancels this call's source even if a later call
            // has already replaced the field.
            CancellationTokenSource source = cancellationTokenSource;
            if (this.telnetClient != null) {
                try {
                    this.telnetClient.Disconnect();
                    this.telnetClient.Dispose();
                } catch (Exception e) { }

            }
            this.telnetClient = new TelnetClient(TimeSpan.FromSeconds(3), cancellationTokenSource.Token);
            this.telnetClient.ConnectionClosed += this.HandleConnectionClosed;
            this.telnetClient.MessageReceived += this.HandleMessageReceived;
            this.telnetClient.ErrorReceived += this.HandleErrorReceived;
            // Task.Run with an async lambda yields a task that completes only after the whole
            // connect and send, and runs that work, output calls included, on a thread-pool
            // thread.
            await Task.Run(async () => {
                try {
                    this.showOutput("Connecting to telnet..");

                    // The server is on the same device, at the standard telnet port.
                    await this.telnetClient.ConnectAsync("127.0.0.1", 23);
                    await Task.Delay(1000);
                    this.showOutput("Telnet Connected");
                    this.showOutput("Executing installation command..");
                    await this.telnetClient.SendAsync(command);
                    this.showOutput("Command sent..");
                    // InstallApp leaves this false, so its connection stays open through the
                    // polling and InstallApp closes it itself.
                    if (closeAfterCommand) {
                       await Task.Delay(2000);
                        this.telnetClient.Disconnect();
                    }
                } catch (Exception ex) {
                    showOutput(ex.Message);
                    source.Cancel();
                }
            });
        }

        private void showLoader(Boolean state) {
            if (this.progress != null) {
                this.progress.DynamicInvoke(state);
            }
        }

        private void showOutput(String message) {
            if (this.output != null) {
                this.output.DynamicInvoke(message);
            }
        }


        /// <summary>
        /// Reads the whole output file on each call and, when it has text, shows all of it again
        /// and stores it in latestMessage; a missing or unreadable file is ignored, so nothing
        /// shows until the script creates it.
        /// </summary>
        public async Task ShowInstallationOutPut(String InstallerOutputPath) {
            try {
                StorageFile InstallResult = await this.LocalData.GetFileAsync(InstallerOutputPath);
                if (InstallResult != null) {
                    var stream = await InstallResult.OpenAsync(FileAccessMode.Read);

                    byte[] InstallationOutput;
                    using (stream) {
                        using (var memoryStream = new MemoryStream()) {
                            await stream.AsStreamForRead().CopyToAsync(memoryStream);
                            InstallationOutput = memoryStream.ToArray();
                        }
                    }

                    String s = Encoding.UTF8.GetString(InstallationOutput, 0, InstallationOutput.Length);
                    // Checks the field, not a captured token, so once the newest request is
                    // cancelled this read shows nothing and latestMessage keeps its earlier value;
                    // an empty file also leaves it unchanged.
                    if (s != null && s.Length > 0 && !cancellationTokenSource.IsCancellationRequested) {
                        try {
                            this.showOutput(s);
                            this.latestMessage = s;
                        } catch (Exception e) {
                            this.showOutput(e.Message);
                        }
                    }
                }
            } catch (Exception ex) { }
        }

        private void HandleConnectionClosed(object sender, EventArgs e) {
            if (this.output != null) {
                this.showOutput("Telnet connection closed");
            }
        }

        /// <summary>
        /// Drops chunks with no ASCII letter or digit, such as whitespace-only or punctuation-only
        /// text.
        /// </summary>
        private void HandleMessageReceived(object sender, string e) {
            if (e.Length > 0) {
                if (Regex.IsMatch(e, "[a-zA-Z0-9]+")){
                    this.showOutput(e);
                }                
            }
        }

        /// <summary>
        /// Any error text containing "Calling Disconnect", including the longer WaitForMessage
        /// text, is swallowed; other text passes the same letter-or-digit filter as messages.
        /// </summary>
        private void HandleErrorReceived(object sender, string e) {
            if (e.Length > 0) {
                if (e.Contains("WaitForMessage completed: Calling Disconnect")) {
                    return;
                } else if (e.Contains("Calling Disconnect")) {
                    return;
                }
                   
                if (Regex.IsMatch(e, "[a-zA-Z0-9]+")){
                    this.showOutput(e);
                }
            }
        }


        /// <summary>
        /// Absolute script path for an XAP path, for example &lt;local&gt;\App.bat for ...\App.xap.
        /// </summary>
        private String GetInstallationFileByXAP(String XAPLocation) {
            String LocalDirPath = LocalData.Path;
            string filePath = LocalDirPath + "\\" + System.IO.Path.GetFileNameWithoutExtension(XAPLocation) + ".bat";
            return filePath;
        }


        /// <summary>
        /// Absolute path of the confirmation file, the form GetFileFromPathAsync expects.
        /// </summary>
        private String GetInstallationConfirmFileByXAP(String XAPLocation) {
            String LocalDirPath = LocalData.Path;
            string filePath = LocalDirPath + "\\" + System.IO.Path.GetFileNameWithoutExtension(XAPLocation) + ".txt";
            return filePath;
        }

        /// <summary>
        /// Returns only the file name, with no folder, for lookups relative to LocalData.
        /// </summary>
        private String GetInstallationOutputFileByXAP(String XAPLocation) {
            string filePath = System.IO.Path.GetFileNameWithoutExtension(XAPLocation) + "Output.txt";
            return filePath;
        }

        /// <summary>
        /// Deletes all three files for the package, not only the confirmation file; each step has
        /// its own catch, so one missing file does not stop the rest.
        /// </summary>
        private async Task DeleteInstallationConfirmFileByXAP(String XAPLocation) {
            string filename = System.IO.Path.GetFileNameWithoutExtension(XAPLocation) + ".txt";
            try {
                StorageFile file = await LocalData.GetFileAsync(filename);
                if (file != null) {
                    await file.DeleteAsync();
                }
            } catch (Exception e) { }

            try {
                await DeleteInstallationOutputFileByXAP(XAPLocation);
            } catch (Exception e) { }

            try {
                await DeleteInstallationBatFileByXAP(XAPLocation);
            } catch (Exception e) { }

        }

        //---BatFile
        private String GetInstallationFileByXAP(StorageFile XAPFile) {
            // For a null file the literal text "File is null" comes back, so the result is a path
            // only for a non-null file.
            if (XAPFile != null) {
                String XAPLocation = XAPFile.Path;
                string LocalDirPath = LocalData.Path;
                string filePath = LocalDirPath + "\\" + System.IO.Path.GetFileNameWithoutExtension(XAPLocation) + ".bat";
                return filePath;
            } else return "File is null";
        }


        /// <summary>
        /// Deletes only AppOutput.txt for App.xap; if the file is missing, GetFileAsync throws and
        /// the catch ignores it.
        /// </summary>
        private async Task DeleteInstallationOutputFileByXAP(String XAPLocation) {
            string filename = System.IO.Path.GetFileNameWithoutExtension(XAPLocation) + "Output.txt";
            try {
                StorageFile file = await LocalData.GetFileAsync(filename);
                if (file != null) {
                    await file.DeleteAsync();
                }
            } catch (Exception e) { }

        }

        /// <summary>
        /// Deletes only App.bat for App.xap, with the same handling of a missing file.
        /// </summary>
        private async Task DeleteInstallationBatFileByXAP(String XAPLocation) {
            string filename = System.IO.Path.GetFileNameWithoutExtension(XAPLocation) + ".bat";
            try {
                StorageFile file = await LocalData.GetFileAsync(filename);
                if (file != null) {
                    await file.DeleteAsync();
                }
            } catch (Exception e) { }

        }
    }
}
