/*
 * Runs the main window of a desktop client. The window lists software packages with their
 * installed and available versions, shows a tray icon, and talks to a local Windows service over a
 * named pipe. The constructor starts several background threads. One serves a start pipe that can
 * reopen the window, one polls the service status, and for a registered user one asks the service
 * for rows and reacts to its install and completion replies. Another path fetches a package list
 * from a web portal, reads each package's installed version from the registry or a text file, then
 * downloads, MD5-checks and installs outdated packages one at a time. These threads share the Rows
 * collection, the messageToPipe command slot and the programVersion and key fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Net;
using System.Windows;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Windows.Controls;
using System.IO.Pipes;
using System.ServiceProcess;
using H.NotifyIcon;
using System.Windows.Shell;
using System.Windows.Threading;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using Application = System.Windows.Application;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using System.Threading.Tasks;
using RowData = MelmeDex.CustomRowData;

namespace VALVIVO2._0
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Supplies the tray context menu by name; it is created near the end of the constructor
        /// with this window passed in.
        /// </summary>
        auxCommands ac;
        /// <summary>
        /// Tray icon taken from the window's resources; realClose collapses it before exiting, and
        /// the pipe loop uses it for connection-error notifications.
        /// </summary>
        public TaskbarIcon tb;
        /// <summary>
        /// Shared result slot: GetVersionFromRegistryEntry and GetVersionFromTxtFile both write it
        /// and then return it.
        /// </summary>
        string programVersion;
        /// <summary>
        /// Last registry key opened by GetVersionFromRegistryEntry; the hive switch and the value
        /// read that follows it both use this field.
        /// </summary>
        RegistryKey key;

        /// <summary>
        /// Read from the registry in the constructor for a valid user; it replaces DEALERNO in
        /// install commands and is posted when looking up the dealer group.
        /// </summary>
        string dealerNumber;
        string country;
        /// <summary>
        /// Gate counter for downloadAndInstall: each thread increments it and backs off while it
        /// exceeds maxConcurrentDownloads, so with a limit of 1 only one download runs at a time.
        /// </summary>
        int currentDownloads = 0;
        int maxConcurrentDownloads = 1;
        /// <summary>
        /// Command waiting to be written to the service pipe after the next reply; UI handlers set
        /// it to "install" or "update", and the pipe loop clears it atomically when it sends it.
        /// </summary>
        string messageToPipe = string.Empty;
        /// <summary>
        /// True once the connection-error notification has been shown, so repeated NoResponse
        /// replies notify only once until a row update or the Update button resets it.
        /// </summary>
        bool networkMessage = false;

        /// <summary>
        /// Shutdown path shaped as a CancelEventHandler: it hides the tray icon, then ends the
        /// whole process with exit code 0, stopping every background loop with it.
        /// </summary>
        public void realClose(object sender, CancelEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).tb.Visibility = Visibility.Collapsed;
            Environment.Exit(0);
        }
        /// <summary>
        /// Hashes the file as a stream and formats the hash as 32 lowercase hex characters without
        /// dashes, the form downloadAndInstall compares against the package's md5Conversion value.
        /// </summary>
        public string checkMD5(string filePath)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
        }
        /// <summary>
        /// Reads a version from a path made of a leading segment, a hive, a subkey path and a value
        /// name. For example, Root\HKEY_LOCAL_MACHINE\SOFTWARE\App\Version gives hive
        /// HKEY_LOCAL_MACHINE, subkey SOFTWARE\App and value Version. A value name of &lt;keys&gt;
        /// returns the highest version-named subkey instead. The result is an empty string when the
        /// key is missing or any step throws.
        /// </summary>
        public string GetVersionFromRegistryEntry(string path)
        {
            // this section of the code is for splitting the path into the correct values used for key set up below, this version is for HKEY_CURRENT_USER because the technician is one not the user
            int index = path.IndexOf("\\");
            // The text up to the first backslash is always discarded, so callers must put one
            // segment before the hive name.
            string remainingPath;
            if (index != -1)
            {
                remainingPath = path.Substring(index + 1);
            }
            else
            {
                remainingPath = path;
            }
            // The second segment is the hive name matched by the switch below; with no further
            // backslash, beginPath stays empty and no case matches.
            int slashIndex = remainingPath.IndexOf("\\");
            string beginPath = "";
            if (slashIndex != -1)
            {
                beginPath = remainingPath.Substring(0, slashIndex);
                remainingPath = remainingPath.Substring(slashIndex + 1);

            }
            // The last segment is the value name or the <keys> marker; whatever lies between the
            // hive and that segment is the subkey path.
            int lastSlashIndex = remainingPath.LastIndexOf("\\");
            string finalPath = "";
            if (lastSlashIndex != -1)
            {
                finalPath = remainingPath.Substring(lastSlashIndex + 1);
                remainingPath = remainingPath.Substring(0, lastSlashIndex);
            }

            try
            {
                switch (beginPath)
                {
                    case "HKEY_CLASSES_ROOT":
                        key = Registry.ClassesRoot.OpenSubKey(remainingPath);
                        break;
                    case "HKEY_CURRENT_USER":
                        // as this is for the HKEY_USER we need to iterate through all of the user IDs
                        using (RegistryKey baseKey = Registry.Users)
                        {
                            // Tries each loaded user hive under HKEY_USERS in turn and stops at
                            // the first one holding the subkey. A missing value makes ToString
                            // throw; that error is logged and the loop moves on to the next SID.
                            foreach (string sid in baseKey.GetSubKeyNames())
                            {
                                try
                                {
                                    // The using disposes the key once it has been read, but the
                                    // field still refers to it afterwards; that is why the shared
                                    // value read below skips this hive and the value is taken here
                                    // instead.
                                    using (key = baseKey.OpenSubKey($"{sid}\\{remainingPath}"))
                                    {
                                        if (key != null)
                                        {
                                            programVersion = key.GetValue(finalPath).ToString();
                                            break;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Handle any errors accessing a specific SID's registry
                                    Console.WriteLine($"Error accessing registry for SID {sid}: {ex.Message}");
                                }
                            }
                        }
                        break;
                    case "HKEY_LOCAL_MACHINE":
                        key = Registry.LocalMachine.OpenSubKey(remainingPath);
                        break;
                    case "HKEY_USERS":
                        key = Registry.Users.OpenSubKey(remainingPath);
                        break;
                    case "HKEY_CURRENT_CONFIG":
                        key = Registry.CurrentConfig.OpenSubKey(remainingPath);
                        break;
                }

                // For <keys>, subkey names are sorted as System.Version values, so 1.10 ranks
                // above 1.9. A name that is not a version makes the Version constructor throw, and
                // the catch returns an empty string.
                if (finalPath == "<keys>")
                {
                    if (key != null)
                    {
                        string[] subkeyNames = key.GetSubKeyNames();
                        if (subkeyNames != null && subkeyNames.Length > 0)
                        {
                            programVersion = subkeyNames.OrderByDescending(v => new Version(v)).FirstOrDefault();
                        }

                        key.Close();
                    }
                    else if (key == null)
                    {
                        programVersion = "";
                    }
                }
                else
                {
                    // The current-user case already set programVersion inside the SID loop, so
                    // only the other hives read the value here; if no SID matched, key is null and
                    // the result is cleared.
                    if (key != null && beginPath != "HKEY_CURRENT_USER")
                    {
                        programVersion = key.GetValue(finalPath).ToString();
                    }
                    else if (key == null)
                    {
                        programVersion = "";
                    }

                    if (key != null)
                    {
                        key.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a value that is absent so GetValue gives null, yields an
                // empty string, which the split-path loops treat as a signal to try the next
                // alternative.
                programVersion = "";
            }

            return programVersion;
        }
        /// <summary>
        /// Runs a program with the given arguments and shows its standard error in a message box if
        /// there is any, otherwise its standard output; it neither sets programVersion nor returns
        /// a value.
        /// </summary>
        public void GetVersionFromTerminal(string path, string argument)
        {
            var processInfo = new ProcessStartInfo
            {
                FileName = path,
                Arguments = argument,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                using (var process = new Process())
                {
                    process.StartInfo = processInfo;
                    process.Start();

                    // Both streams are read to the end before WaitForExit, so the call blocks
                    // until the program closes its outputs.
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();

                    process.WaitForExit();

                    if (!string.IsNullOrEmpty(error))
                    {
                        MessageBox.Show("Program Version error: " + error, "Program Version");
                    }
                    else
                    {
                        MessageBox.Show("Program Version output: " + output, "Program Version");
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }
        /// <summary>
        /// Extracts the token after "Version: " up to the next space or line break; for example,
        /// "Name: X\r\nVersion: 2.4.1\r\n" yields 2.4.1. Without that label the whole file content
        /// is returned, and a read error gives an empty string.
        /// </summary>
        public string GetVersionFromTxtFile(string path)
        {
            try
            {
                string content = File.ReadAllText(path);
                string versionKey = "Version: ";
                int versionIndex = content.IndexOf(versionKey);
                if (versionIndex != -1)
                {
                    char[] delimiters = { ' ', '\n', '\r' };
                    // The search starts just past the label; if no delimiter follows, the value
                    // runs to the end of the file.
                    int valueEndIndex = content.IndexOfAny(delimiters, versionIndex + versionKey.Length);
                    if (valueEndIndex != -1)
                    {
                        programVersion = content.Substring(versionIndex + versionKey.Length, valueEndIndex - versionIndex - versionKey.Length);

                    }
                    else
                    {
                        programVersion = content.Substring(versionIndex + versionKey.Length);
                    }

                }
                else
                {
                    programVersion = content;
                }

            }
            catch (Exception e)
            {
                programVersion = "";
            }
            return programVersion;
        }
        /// <summary>
        /// Rows bound to the TableRows grid; rows parsed from the service pipe replace it
        /// wholesale, and insertNewSoftware appends to it on the dispatcher.
        /// </summary>
        public ObservableCollection<RowData> Rows { get; set; }
        /// <summary>
        /// Downloads a package into c:\temp with resume support, verifies its MD5, installs it
        /// through cmd.exe, rereads its version and cleans up on success. insertNewSoftware starts
        /// one thread per package running this method, and it updates rd and the grid through the
        /// dispatcher. Up to three MD5 mismatches are allowed before it gives up.
        /// </summary>
        private void downloadAndInstall(string link, string fileName, string installCmd, RowData rd, string version_command, string md5Conversion)
        {
            string destinationPath = "c:\\temp";
            // Admission gate: the increment claims a slot, and if that pushes the count past the
            // limit the claim is undone and the thread retries after 2 seconds. With a limit of 1,
            // a second thread sees 2, drops back to 1 and waits.
            while (Interlocked.Increment(ref currentDownloads) > maxConcurrentDownloads)
            {
                Interlocked.Decrement(ref currentDownloads);
                System.Threading.Thread.Sleep(2000);
            }


            // Each pass of this loop is one full download-and-verify attempt; attempts grows only
            // on an MD5 mismatch.
            bool valid = false;
            int attempts = 0;
            while (!valid && attempts < 3)
            {
                try
                {
                    // Determine whether the directory exists.
                    if (System.IO.Directory.Exists(destinationPath))
                    {
                        Console.WriteLine("That path exists already.");

                    }
                    else
                    {
                        // Try to create the directory.
                        System.IO.Directory.CreateDirectory(destinationPath);
                        Console.WriteLine("The directory was created successfully at {0}.", System.IO.Directory.GetCreationTime(destinationPath));

                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("The process failed: {0}", ex.ToString());
                }

                // A partial file left by an earlier try is resumed from its current size instead
                // of being restarted.
                long totalBytesRead = 0;
                // check if zip is already there, if so check for size
                if (File.Exists(destinationPath + "\\" + fileName))
                {
                    FileInfo fInfo = new FileInfo(destinationPath + "\\" + fileName);
                    totalBytesRead = fInfo.Length;
                }
                long MaxContentLength = 0;
                long bytesRead = 0;
                int requestCutNumber = 0;
                // Loops until the expected total is known and reached; MaxContentLength stays 0
                // until the first successful response.
                while (MaxContentLength == 0 || totalBytesRead < MaxContentLength)
                {
                    HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(link);
                    // Sends a range request starting at the bytes already on disk, so the server
                    // sends only the remainder.
                    if (totalBytesRead > 0)
                        httpReq.AddRange(totalBytesRead);
                    try
                    {
                        WebResponse response = httpReq.GetResponse();
                        Console.WriteLine("=============== Request #{0} ==================", ++requestCutNumber);
                        // let's check how many bytes it will read, when the user give up we can resume
                        foreach (var header in response.Headers)
                        {
                            if (header.ToString().Contains("Content-Length") || header.ToString().Contains("Content-Range"))
                                Console.WriteLine("{0}: {1}", header, response.Headers[header.ToString()]);
                        }
                        // The total size is the remaining length plus what is already on disk; for
                        // example, 4,000 bytes on disk and a 6,000-byte response give 10,000.
                        // Later resumed responses are shorter than this total and leave it
                        // unchanged.
                        if (response.ContentLength > MaxContentLength)
                            MaxContentLength = response.ContentLength + totalBytesRead;
                        response.GetResponseStream();
                        bytesRead = 0;
                        try
                        {
                            // The file is opened in Append mode so that resumed bytes follow the
                            // existing ones.
                            using (var serverStream = response.GetResponseStream()) // this stream is the one that is linked with the downloadable file 

                            using (var fileStream = new FileStream(destinationPath + "\\" + fileName, FileMode.Append))  // this is to setup file stream where the file will be saved locally
                            {
                                byte[] buffer = new byte[4096];
                                int bytesReadIteration;
                                while ((bytesReadIteration = serverStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    totalBytesRead += bytesReadIteration;
                                    bytesRead += bytesReadIteration;

                                    fileStream.Write(buffer, 0, bytesReadIteration);
                                    // Runs synchronously on the UI thread after every 4 KB buffer.
                                    // Progress is a rounded percentage of the total, so 2,500 of
                                    // 10,000 bytes gives 25, and resetting ItemsSource forces the
                                    // grid to redraw.
                                    Application.Current.Dispatcher.Invoke(() => {
                                        // update progress, read from the tmp file that is locate on the system  
                                        double progress = (double)totalBytesRead / MaxContentLength;
                                        rd.ProgressValue = Math.Round(progress * 100);
                                        TableRows.ItemsSource = null;
                                        TableRows.ItemsSource = Rows;
                                    });

                                }
                                Console.WriteLine($"Got bytes: {bytesRead}");
                            }
                        }
                        catch (Exception)
                        {
                            // A broken stream ends only this request; the outer loop then sends a
                            // new range request from the updated byte count.
                            Console.WriteLine($"Got bytes: {bytesRead}");
                        }


                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                        // A 416 reply means the range starts at or past the end, and the download
                        // is taken as complete. If the file was already whole before the first
                        // request, both MaxContentLength and totalBytesRead are 0, so the equality
                        // check below still passes and the MD5 check decides.
                        if (ex.Message.Contains("Requested Range Not Satisfiable"))
                        {

                            // you have finish the download of this file, setting buffer to MaxContentLength won't get you into the while
                            totalBytesRead = MaxContentLength;
                            break;
                        }
                        else
                        {
                            // mostly probalby it is a 404 error, we need to try again
                            totalBytesRead = 0;
                            // Any other failure discards the partial file and starts over from
                            // zero after 2 seconds; this repeats until a request succeeds.
                            File.Delete(destinationPath + "\\" + fileName);
                            System.Threading.Thread.Sleep(2000);
                        }


                    }
                }
                // Verification runs only once the byte count matches the expected total; otherwise
                // the outer loop begins another pass with the same attempt count.
                if (MaxContentLength == totalBytesRead)
                {
                    string tmpFile = destinationPath + "\\" + fileName;
                    // A mismatch deletes the file so the next attempt downloads it from scratch;
                    // after three mismatches the loop ends without installing.
                    if (checkMD5(tmpFile) != md5Conversion)
                    {
                        // file is corupte, re download once
                        attempts++;
                        try
                        {
                            File.Delete(destinationPath + "\\" + fileName);
                        }
                        catch (Exception) { } //file might be there already if user intevene
                    }
                    else
                    {
                        valid = true;
                        // The gate slot is released before installing, so the next queued download
                        // can start while this installer runs; the final check skips the decrement
                        // because valid is now true.
                        Interlocked.Decrement(ref currentDownloads);
                        Process pr = new Process();
                        pr.StartInfo.FileName = "cmd.exe";
                        pr.StartInfo.RedirectStandardOutput = false;
                        pr.StartInfo.RedirectStandardError = false;
                        pr.StartInfo.UseShellExecute = false;
                        pr.StartInfo.CreateNoWindow = true;
                        // Zip packages are extracted next to the archive, and the working
                        // directory is the archive path without its four-character .zip suffix, so
                        // c:\temp\app.zip gives c:\temp\app. Extraction failures, such as files
                        // already present, are ignored.
                        if (fileName.Contains(".zip"))
                        {
                            // unzip
                            string fileToUnzip = destinationPath + "\\" + fileName;
                            try
                            {
                                pr.StartInfo.WorkingDirectory = fileToUnzip.Substring(0, fileToUnzip.Length - 4);
                                System.IO.Compression.ZipFile.ExtractToDirectory(fileToUnzip, destinationPath);
                            }
                            catch (Exception)
                            {
                            } //file might be there already if user intevene

                        }
                        // DEALERNO in the install command is a placeholder, replaced with this
                        // machine's dealer number.
                        if (installCmd.Contains("DEALERNO"))
                        {
                            installCmd = installCmd.Replace("DEALERNO", dealerNumber);
                        }
                        // MSI files run through msiexec with the install command appended as extra
                        // arguments; otherwise the install command itself is run when it names an
                        // .exe.
                        if (fileName.ToLower().Contains(".msi"))
                        {
                            pr.StartInfo.Arguments = "/C msiexec /i " + destinationPath + "\\" + fileName + " " + installCmd;
                        }
                        else if (installCmd.ToLower().Contains(".exe"))
                        {
                            pr.StartInfo.Arguments = "/C " + installCmd;
                        }
                        

                        pr.Start();

                        // The app's own installer is not awaited: the window shuts down through
                        // realClose, which exits the process, so nothing below runs for that
                        // package.
                        if (!fileName.Contains("VALVIVO_Installer")) //if software is VALVIVO installer dont wait, app will close
                        {
                            pr.WaitForExit();
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() => realClose(this, null)); //close app so VALVIVO Installer can process
                        }


                        // After installing, the version is read again the same way
                        // insertNewSoftware reads it, so rd.CurrentVersion reflects the installed
                        // state.
                        if (version_command.Contains("HKEY"))
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // Alternatives separated by || are split on '|' with empty entries
                                // dropped, so A||B gives A and B; the first non-empty result wins.
                                if (version_command.Contains("||"))
                                {
                                    try
                                    {
                                        char[] delimiters = { '|' };
                                        string[] subParts = version_command.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                                        foreach (var item in subParts)
                                        {
                                            rd.CurrentVersion = GetVersionFromRegistryEntry(item);
                                            if (rd.CurrentVersion != "")
                                            {

                                                // Execution is already on the UI thread here, so
                                                // this nested Invoke runs the refresh at once.
                                                Application.Current.Dispatcher.Invoke(() =>
                                                {
                                                    TableRows.ItemsSource = null;
                                                    TableRows.ItemsSource = Rows;
                                                });
                                                break;
                                            }
                                        }
                                    }
                                    catch (Exception) { }
                                }
                                else
                                {
                                    rd.CurrentVersion = GetVersionFromRegistryEntry(version_command);
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        TableRows.ItemsSource = null;
                                        TableRows.ItemsSource = Rows;
                                    });
                                }

                            });
                        }
                        else if (version_command.ToLower().Contains("c:\\"))
                        {
                            // A path on drive C is read as a text file containing a Version:
                            // label.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                rd.CurrentVersion = GetVersionFromTxtFile(version_command);
                                TableRows.ItemsSource = null;
                                TableRows.ItemsSource = Rows;
                            });
                        }

                        // A matching version counts as a successful install and triggers cleanup;
                        // on a mismatch the downloaded files stay in c:\temp.
                        if (rd.CurrentVersion == rd.AvailableVersion)
                        {
                            // installation success, remove it
                            if (fileName.ToLower().Contains(".msi"))
                            {
                                File.Delete(destinationPath + "\\" + fileName);
                            }
                            else if (installCmd.ToLower().Contains(".exe"))
                            {
                                File.Delete(destinationPath + "\\" + fileName);
                                // also remove the unziped file
                                try
                                {
                                    // The extracted folder is taken to be named after the archive
                                    // without .zip; __MACOSX is the metadata folder that some
                                    // macOS archivers add to zips.
                                    fileName = fileName.Replace(".zip", string.Empty);
                                    Directory.Delete(destinationPath + "\\" + fileName, true);
                                }
                                catch (Exception) { } //file might be there already if user intevene

                                try
                                {
                                    Directory.Delete(destinationPath + "\\__MACOSX", true);
                                }
                                catch (Exception) { } //file might be there already if user intevene
                            }
                        }
                    }
                }
            }
            // Only a run that never verified still holds its gate slot; a valid run released it
            // before installing.
            if (!valid)
            {
                Interlocked.Decrement(ref currentDownloads);
            }

        }
        /// <summary>
        /// Adds one package to the grid. It reads the installed version, starts a background
        /// download when that differs from the available version, and appends the row on the UI
        /// thread.
        /// </summary>
        public void insertNewSoftware(appByGroupApiResponse newSoft)
        {
            RowData rd = new RowData();
            // Uses the parity of the count before the row is added, so the first row (count 0) is
            // even and the rows alternate from there.
            bool evenRow = (Rows.Count % 2 == 0);
            rd.ApplicationName = newSoft.name;
            rd.AvailableVersion = newSoft.version;
            rd.ProgressValue = 0;
            rd.IsEvenRow = evenRow;
            // this is the software version installed
            try
            {
                // A version_command that is neither a registry path nor a C: path leaves
                // CurrentVersion unset; any exception while reading leaves it empty.
                if (newSoft.version_command.Contains("HKEY"))
                {
                    if (newSoft.version_command.Contains("||"))
                    {
                        try
                        {
                            char[] delimiters = { '|' };
                            string[] subParts = newSoft.version_command.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var item in subParts)
                            {
                                rd.CurrentVersion = GetVersionFromRegistryEntry(item);
                                if (rd.CurrentVersion != "")
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        TableRows.ItemsSource = null;
                                        TableRows.ItemsSource = Rows;
                                    });
                                    break; //because when version command has a split there are multiple attampts and we are looking for one, when we found it we leave
                                }
                            }

                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            rd.CurrentVersion = GetVersionFromRegistryEntry(newSoft.version_command);
                            TableRows.ItemsSource = null;
                            TableRows.ItemsSource = Rows;
                        });
                    }
                }
                else if (newSoft.version_command.ToLower().Contains("c:\\"))
                {
                    rd.CurrentVersion = GetVersionFromTxtFile(newSoft.version_command);
                }

            }
            catch (Exception)
            {
                rd.CurrentVersion = string.Empty;
            }
            // this is the file name from the link

            if (rd.CurrentVersion != rd.AvailableVersion)
            {
                // The file name is the last URL segment without its query, so
                // .../files/app.msi?sig=1 gives app.msi; it also names the local file in c:\temp.
                int index = newSoft.url.LastIndexOf('/');

                string fileName = newSoft.url.Substring(index + 1);

                // Find the index of the '?' character
                int indexFileName = fileName.IndexOf('?');

                if (indexFileName != -1)
                {

                    fileName = fileName.Substring(0, indexFileName);

                }

                // One thread is started per outdated package; the gate inside downloadAndInstall
                // makes them run one after another.
                Thread downloadThread = new Thread(() => downloadAndInstall(newSoft.url, fileName, newSoft.install_sequence, rd, newSoft.version_command, newSoft.md5Conversion));
                downloadThread.Start();
            }
            // first for the Rows wait for the proper dispatcher load else its going to crash
            Application.Current.Dispatcher.Invoke(() => {
                Rows.Add(rd);
            });

        }
        /// <summary>
        /// Logs in to the portal with a fixed JSON body and returns the token found under data in
        /// the response. EnsureSuccessStatusCode throws on any non-success status, and that
        /// exception propagates to the awaiting caller.
        /// </summary>
        public async Task<string> apiLogin()
        {
            string token = string.Empty;
            var handler = new HttpClientHandler();
            using (HttpClient client = new HttpClient(handler))
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "https://update-portal.example/admin/login");
                request.Headers.Add("Cookie", "meanr.sid=<SESSION_COOKIE>");
                var content = new StringContent("{\n    \"email\": \"admin@update-portal.example\",\n    \"password\": \"<PASSWORD>\"\n}", null, "application/json");
                request.Content = content;
                var response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();
                token = JsonConvert.DeserializeObject<apiLogin>(await response.Content.ReadAsStringAsync()).data.token;
            }
            return token;
        }
        /// <summary>
        /// Fetches the package list for a dealer group with a fresh token and sorts it by
        /// sort_order parsed as an integer, so 2 comes before 10. Each entry goes through
        /// insertNewSoftware before Rows is bound to the grid on the UI thread.
        /// </summary>
        public async void getSoftwareList(int dealerGroup)
        {

            // first do login to admin site to get the token, it has time of expire so next time it won't be valid
            string token = await apiLogin();

            var handler = new HttpClientHandler();
            using (HttpClient client = new HttpClient(handler))
            {

                var request = new HttpRequestMessage(HttpMethod.Get, "https://update-portal.example/dealergroupsw/" + dealerGroup.ToString());
                request.Headers.Add("Authorization", $"JWT {token}");
                request.Headers.Add("Cookie", "meanr.sid=<SESSION_COOKIE>");
                var response = await client.SendAsync(request);

                response.EnsureSuccessStatusCode();
                List<appByGroupApiResponse> apiResponse = JsonConvert.DeserializeObject<List<appByGroupApiResponse>>(await response.Content.ReadAsStringAsync()).OrderBy(app => int.Parse(app.sort_order)).ToList();
                for (int i = 0; i < apiResponse.Count(); i++)
                {
                    insertNewSoftware(apiResponse[i]);
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    TableRows.ItemsSource = Rows;
                });
            }
        }
        /// <summary>
        /// Once a day, logs in, posts the dealer number as form data to find its dealer group and,
        /// when a non-zero group id comes back, loads that group's software list. The Thread.Sleep
        /// after the awaits blocks whichever thread runs the continuation for the full day.
        /// </summary>
        private async void updateCheckThread()
        {
            WriteLogFile.WriteLog("VALVIVOLog.log", "Update Check Thread started");

            // First request to know what dealer group (according to dealer number) is part off.
            while (true)
            {
                string token = await apiLogin();
                var handler = new HttpClientHandler();
                using (HttpClient client = new HttpClient(handler))
                {
                    //POST Method
                    var request = new HttpRequestMessage(HttpMethod.Post, "https://update-portal.example/finddealer");
                    request.Headers.Add("Authorization", $"JWT {token}");
                    request.Headers.Add("Cookie", "meanr.sid=<SESSION_COOKIE>");
                    //this is how we send form data in a post
                    WriteLogFile.WriteLog("VALVIVOLog.log", $"Find dealer for: {dealerNumber}");
                    request.Content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
                    {
                        new KeyValuePair<string,string>("dealer",dealerNumber)
                    });
                    var response = await client.SendAsync(request);
                    response.EnsureSuccessStatusCode();
                    List<dealerInfo> apiResponse = JsonConvert.DeserializeObject<List<dealerInfo>>(await response.Content.ReadAsStringAsync());
                    if (apiResponse != null && apiResponse.Count > 0 && apiResponse[0].dealerGroup_id != 0)
                    {
                        WriteLogFile.WriteLog("VALVIVOLog.log", $"Dealer found");
                        WriteLogFile.WriteLog("VALVIVOLog.log", $"Get software list");
                        getSoftwareList(apiResponse[0].dealerGroup_id);

                    }
                }

                Thread.Sleep(86400000); //one day = 86400000 miliseconds
            }
        }
        /// <summary>
        /// Client side of the service pipe: it polls with GetRows, reads one reply line per poll
        /// and acts on it, then sends any pending command. Connect blocks until the service opens
        /// the pipe. The constructor starts this on its own thread for a valid user.
        /// </summary>
        private async void CommunicateWithService()
        {
            var pipeClient = new NamedPipeClientStream(".", "MelmeDexPipe", PipeDirection.InOut);
            WriteLogFile.WriteLog("VALVIVOLog.log", "Connecting to Pipe");
            pipeClient.Connect();
            WriteLogFile.WriteLog("VALVIVOLog.log", "Pipe Connected");
            var streamReader = new StreamReader(pipeClient);
            var streamWriter = new StreamWriter(pipeClient);
            streamWriter.AutoFlush = true; // needs to be set every time to keep it open
            while (pipeClient.IsConnected)
            {
                string responseToPipe = string.Empty;
                try
                {
                    WriteLogFile.WriteLog("VALVIVOLog.log", "Pipe Message sent: GetRows");
                    // Each pass sends one request and reads one reply line; a pending command is
                    // written only after the reply has been handled.
                    streamWriter.WriteLine("GetRows");
                    responseToPipe = streamReader.ReadLine();

                }
                catch (Exception)
                {
                    // When an exchange fails and the pipe has dropped, the client reconnects with
                    // a new reader and writer; the empty response then falls through to the short
                    // sleep below.
                    if (!pipeClient.IsConnected)
                    {
                        WriteLogFile.WriteLog("VALVIVOLog.log", "Connecting to Pipe");
                        pipeClient.Close();
                        pipeClient = new NamedPipeClientStream(".", "MelmeDexPipe", PipeDirection.InOut);
                        pipeClient.Connect();
                        streamReader = new StreamReader(pipeClient);
                        streamWriter = new StreamWriter(pipeClient);
                        streamWriter.AutoFlush = true; // needs to be set every time to keep it open
                    }
                }

                WriteLogFile.WriteLog("VALVIVOLog.log", "Pipe Message received: " + responseToPipe);

                // On NoResponse, notifies once per outage and polls every 3 seconds instead of
                // every 100 ms.
                if (responseToPipe == "NoResponse")
                {
                    if (tb != null && !networkMessage)
                    {
                        tb.ShowNotification("Connection Error", @"Connection with Server cannot be established", H.NotifyIcon.Core.NotificationIcon.Error);
                        networkMessage = true;
                    }
                    Thread.Sleep(3000);
                }
                else if (responseToPipe == "installReady")
                {
                    WriteLogFile.WriteLog("VALVIVOLog.log", "installReady, calling update window");
                    // The update dialog is created on the UI thread, and this Invoke blocks the
                    // pipe loop until the user closes it.
                    this.Dispatcher.Invoke(() =>
                    {
                        UpdateWindow updateWindow = new UpdateWindow();
                        
                        if (updateWindow.ShowDialog() == true)
                        {
                            if (updateWindow.DialogResult == true)
                            {
                                string result = updateWindow.Result;
                                
                                if (result == "Proceed")
                                {
                                    // Handle Proceed logic
                                    WriteLogFile.WriteLog("VALVIVOLog.log", "Procced with installations");
                                    // The command is only queued here; the pipe loop writes it at
                                    // the end of this pass, after the dialog closes.
                                    messageToPipe = "install";
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        this.Hide();
                                    });
                                }
                                else if (result == "Postpone")
                                {
                                    int hours = updateWindow.PostponeHours;
                                    // Handle Postpone logic
                                    WriteLogFile.WriteLog("VALVIVOLog.log", "Postpone for " + hours.ToString() + " hours");
                                    // Start a new thread to handle the postpone logic
                                    Thread postponeThread = new Thread(() => PostponeUpdate(hours));
                                    postponeThread.SetApartmentState(ApartmentState.STA); // Required for GUI operations
                                    postponeThread.Start();
                                }
                            }
                        }
                    });

                }
                else if (responseToPipe == "completed")
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        CompletedWindow completedWindow = new CompletedWindow();
                        completedWindow.Owner = this;
                        completedWindow.ShowDialog();
                    });
                }
                else if (responseToPipe == "invalidMAC")
                {
                    // The service rejected this machine: the helper executable is started with the
                    // runas verb, which asks for elevation, and the pipe loop waits until it
                    // exits.
                    MessageBox.Show("We cannot validate your user, please login again", "User not valid");
                    Process pr = new Process();
                    pr.StartInfo.Verb = "runas";
                    pr.StartInfo.FileName = @"CaldeTra.exe";
                    pr.StartInfo.RedirectStandardOutput = false;
                    pr.StartInfo.RedirectStandardError = false;
                    pr.StartInfo.UseShellExecute = true;
                    pr.Start();
                    pr.WaitForExit();
                }
                else
                {

                    if (!string.IsNullOrEmpty(responseToPipe))
                    {
                        // Replies longer than ten characters are parsed as a JSON row list;
                        // shorter unknown replies are ignored.
                        if (responseToPipe.Length > 10)
                        {
                            try
                            {
                                networkMessage = false; // reset

                                // The whole collection is replaced, so rows added earlier by
                                // insertNewSoftware are dropped and the grid is rebound to the new
                                // list.
                                this.Rows = JsonConvert.DeserializeObject<ObservableCollection<RowData>>(responseToPipe);





                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    TableRows.ItemsSource = Rows;
                                });
                            }
                            catch (Exception ex)
                            {
                                WriteLogFile.WriteLog("VALVIVOLog.log", "Pipe Message Exception: " + ex.Message);
                                // continue skips the pending-command write and the sleep, so the
                                // next GetRows goes out at once.
                                continue;
                            }
                        }
                    }
                    System.Threading.Thread.Sleep(100);
                }
                if (messageToPipe != string.Empty)
                {
                    // Exchange takes the current command and clears it in one step, so a command a
                    // UI handler sets after this point waits for the next pass instead of being
                    // lost.
                    streamWriter.WriteLine(Interlocked.Exchange(ref messageToPipe, string.Empty));
                }
            }
        }
        /// <summary>
        /// Sets up logging, the background threads, the user's registry data and the tray icon,
        /// removing the old log file at each start. For a valid user, the service pipe thread is
        /// started; otherwise the helper executable runs elevated and the constructor waits for it
        /// to exit.
        /// </summary>
        public MainWindow()
        {
            if (File.Exists("VALVIVOLog.log")) File.Delete("VALVIVOLog.log");

            
            
            // STA thread for the start pipe; pipeComsThread loops forever, so this thread serves
            // that pipe for the life of the process.
            Thread startPipeThread = new Thread(() =>
            {
                pipeComsThread();
                Dispatcher.Run();
            });
            startPipeThread.SetApartmentState(ApartmentState.STA);
            startPipeThread.Start();
            Thread serviceStatusThread = new Thread(checkServiceStatus);
            serviceStatusThread.Start();
            string version = "1.3.0";
            WriteLogFile.WriteLog("VALVIVOLog.log", "Starting VALVIVO version: " + version);
            Rows = new ObservableCollection<RowData>();
            InitializeComponent();

            WriteLogFile.WriteLog("VALVIVOLog.log", "Components Initialized");
            // Reads the machine-wide registration; if the key is missing, both user branches are
            // skipped and dealerNumber stays null.
            RegistryKey userKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PelmeTor\Lorneren Download Manager");

            if (userKey != null)
            {
                WriteLogFile.WriteLog("VALVIVOLog.log", "Registry opened");
                // ValidUser must equal 1; a missing value converts to 0 and takes the
                // re-registration path.
                if (Convert.ToInt32(userKey.GetValue("ValidUser")) == 1)
                {
                    WriteLogFile.WriteLog("VALVIVOLog.log", "User is valid");
                    dealerNumber = userKey.GetValue("DealerNumber").ToString();
                    country = userKey.GetValue("Country").ToString();
                    WriteLogFile.WriteLog("VALVIVOLog.log", "User is: " + dealerNumber);
                    // Second thread for the GUI to display the softwares via sendtopipe
                    Thread serviceThread = new Thread(CommunicateWithService);
                    serviceThread.Start();
                }
                else
                {
                    Process pr = new Process();
                    pr.StartInfo.Verb = "runas";
                    pr.StartInfo.FileName = @"CaldeTra.exe";
                    pr.StartInfo.RedirectStandardOutput = false;
                    pr.StartInfo.RedirectStandardError = false;
                    pr.StartInfo.UseShellExecute = true;
                    pr.Start();
                    pr.WaitForExit();
                }
            }
            ac = new auxCommands(this);

            // The icon file is loaded from a fixed path under Program Files, and ForceCreate then
            // creates the tray icon straight away.
            tb = (TaskbarIcon)this.FindResource("MyNotifyIcon");
            tb.ContextMenu = (System.Windows.Controls.ContextMenu)ac["TrayMenu"];
            tb.Icon = new System.Drawing.Icon(@"C:\Program Files\PelmeTor\Lorneren Download Manager\Resources\icon.ico");
            tb.ForceCreate(false);
        }
        /// <summary>
        /// Polls a fixed Windows service every 3 seconds and warns only when it changes from
        /// running to stopped. A service never seen running is logged on each check without a
        /// message box, and a stopped service warns once until it runs again. A missing service
        /// throws InvalidOperationException, which is written to the console.
        /// </summary>
        private async void checkServiceStatus()
        {
            bool serviceRunning = false;
            while (true)
            {
                string serviceName = "Lorneren Download Manager 2.0";
                ServiceController service = new ServiceController(serviceName);
                try
                {
                    // Check the status of the service
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        serviceRunning = true;
                        Console.WriteLine($"The {serviceName} service is running.");
                    }
                    else
                    {
                        WriteLogFile.WriteLog("VALVIVOLog.log", $"The {serviceName} service is not running.");
                        // If the service is not running, ask the resident to contact IT
                        if (serviceRunning)
                        {
                            MessageBox.Show("Lorneren Download Manager Service is not running, please contact IT", "Service not running");
                        }
                        serviceRunning = false;

                    }
                }
                catch (InvalidOperationException)
                {
                    Console.WriteLine($"The service {serviceName} does not exist.");
                }
                // Wait before checking again
                Thread.Sleep(3000);
            }
        }
        /// <summary>
        /// Starts the helper executable with the runas verb and waits for it on the UI thread, so
        /// the window does not respond until the helper exits.
        /// </summary>
        private void ChangeDealer_Click(object sender, RoutedEventArgs e)
        {
            Process pr = new Process();
            pr.StartInfo.Verb = "runas";
            pr.StartInfo.FileName = @"CaldeTra.exe";
            pr.StartInfo.RedirectStandardOutput = false;
            pr.StartInfo.RedirectStandardError = false;
            pr.StartInfo.UseShellExecute = true;
            pr.Start();
            pr.WaitForExit();
        }
        /// <summary>
        /// Queues update for the service pipe, and CommunicateWithService sends it after its next
        /// reply. Resetting networkMessage lets a new connection error show its notification again.
        /// </summary>
        private void Update_Click(object sender, RoutedEventArgs e)
        {
            networkMessage = false; // reset
            messageToPipe = "update";
        }
        private void SelfTest_Click(object sender, RoutedEventArgs e)
        {
            SelfTest st = new SelfTest();
            st.GetPCinfo();
        }
        private void InfoDealer_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Dealer Number: " + dealerNumber + "\nCountry: " + country, "User Details");
        }
        /// <summary>
        /// This version text repeats the literal logged in the constructor, so both must change
        /// together.
        /// </summary>
        private void About_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("VALVIVO Version: " + "1.3.0", "About VALVIVO");
        }
        /// <summary>
        /// Closing the window only hides it; the process keeps running in the tray and ends only
        /// through realClose.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            this.Visibility = Visibility.Hidden;

        }
        /// <summary>
        /// Waits the chosen hours on this background thread (4 hours is 14,400,000 ms), then shows
        /// the update dialog again on the UI thread. Postponing again starts a fresh thread, so the
        /// cycle repeats until the user proceeds. The hour count times 3,600,000 must fit in an
        /// int.
        /// </summary>
        private void PostponeUpdate(int postponeHours)
        {
            System.Threading.Thread.Sleep(postponeHours * 60 * 60 * 1000);

            // Invoke UI operations on the main thread
            this.Dispatcher.Invoke(() =>
            {
                UpdateWindow updateWindow = new UpdateWindow();
                updateWindow.Owner = this;

                if (updateWindow.ShowDialog() == true)
                {
                    if (updateWindow.DialogResult == true)
                    {
                        string result = updateWindow.Result;

                        if (result == "Proceed")
                        {
                            // Handle Proceed logic
                            WriteLogFile.WriteLog("VALVIVOLog.log", "Procced with installations");
                            // Proceed here only queues install; unlike the first dialog, the
                            // window is left as it is.
                            messageToPipe = "install";
                        }
                        else if (result == "Postpone")
                        {
                            int hours = updateWindow.PostponeHours;
                            // Handle Postpone logic
                            WriteLogFile.WriteLog("VALVIVOLog.log", "Postpone for " + hours.ToString() + " hours");
                            // Start a new thread to handle the postpone logic
                            Thread postponeThread = new Thread(() => PostponeUpdate(hours));
                            postponeThread.SetApartmentState(ApartmentState.STA); // Required for GUI operations
                            postponeThread.Start();
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Server side of the start pipe: it accepts one client at a time, reads one line and shows
        /// the first application window when that line is open. Each connection gets a fresh pipe
        /// instance, so after one client leaves, the loop waits for the next.
        /// </summary>
        private void pipeComsThread()
        {
            while (true)
            {

                using (var pipeServer = new NamedPipeServerStream("VALVIVOStartPipe"))
                {

                    Console.WriteLine("Waiting for connection...");
                    pipeServer.WaitForConnection();
                    using (var reader = new StreamReader(pipeServer))
                    {
                        string message = reader.ReadLine();
                        // Logs to a separate file named ConsoleLog rather than the main log.
                        WriteLogFile.WriteLog("ConsoleLog", "Received from client: " + message);
                        if (message == "open")
                        {
                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                // Windows[0] is the first open window of the application;
                                // BeginInvoke queues the show without blocking this pipe thread.
                                Application.Current.Windows[0].Show();
                            }));
                        }

                    }
                    pipeServer.Close();

                }

            }
        }
        
        /// <summary>
        /// Shows the licence window modally.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            EULAWindow eulaWindow = new EULAWindow();
            eulaWindow.ShowDialog();
        }
    }
}
