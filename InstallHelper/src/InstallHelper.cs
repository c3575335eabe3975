/*
 * Runs installers on request from a named-pipe client, one request per connection. Main reads two
 * lines from the pipe, an installer path and its arguments, then passes them to
 * LaunchAndMonitorInstaller, which starts the installer elevated and waits for it. Main replies
 * SUCCESS or FAILURE, then closes the pipe and waits for the next client on a new pipe. An empty
 * path ends the loop and the program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

class InstallHelper
{
    static void Main()
    {
        Console.WriteLine("Install Helper started.");

        NamedPipeServerStream pipeServer = new NamedPipeServerStream("InstallHelperPipe");
        Console.WriteLine("Waiting for connection from service...");
        pipeServer.WaitForConnection();

        StreamReader sr = new StreamReader(pipeServer);
        StreamWriter sw = new StreamWriter(pipeServer);
        sw.AutoFlush = true;

        while (true)
        {
            string installerPath = sr.ReadLine();
            string arguments = sr.ReadLine();

            // ReadLine returns null at end of stream, so a client that disconnects without sending
            // also stops the helper.
            if (string.IsNullOrEmpty(installerPath))
            {
                break;
            }

            Console.WriteLine($"Received request to run installer: {installerPath} with arguments: {arguments}");

            bool success = LaunchAndMonitorInstaller(installerPath, arguments);

            if (success)
            {
                sw.WriteLine("SUCCESS");
            }
            else
            {
                sw.WriteLine("FAILURE");
            }

            // Each connection carries one request, so a client must reconnect for each install.
            pipeServer.Close();
            pipeServer = new NamedPipeServerStream("InstallHelperPipe");
            pipeServer.WaitForConnection();
            sr = new StreamReader(pipeServer);
            sw = new StreamWriter(pipeServer);
            sw.AutoFlush = true;
        }
    }

    private static bool LaunchAndMonitorInstaller(string installerPath, string arguments)
    {
        try
        {
            using Process process = new Process();
            // The runas verb asks for elevation and needs UseShellExecute set to true.
            process.StartInfo.Verb = "runas";
            process.StartInfo.FileName = installerPath;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.UseShellExecute = true;

            Console.WriteLine("Starting installer process...");
            // A missing file or a declined elevation prompt throws here and is reported as
            // failure.
            process.Start();

            process.WaitForExit();
            Console.WriteLine("Installer process exited.");

            // Only exit code zero counts as success.
            if (process.ExitCode == 0)
            {
                Console.WriteLine("Installation completed successfully.");
                return true;
            }
            else
            {
                Console.WriteLine($"Installation failed with exit code {process.ExitCode}.");
                return false;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error launching installer: {ex.Message}");
            return false;
        }
    }
}
