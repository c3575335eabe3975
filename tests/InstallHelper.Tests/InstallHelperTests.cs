using System.Diagnostics;
using System.IO.Pipes;
using Xunit;

public class InstallHelperTests
{
    // Starts the built InstallHelper.exe under mono, as the service runs it on its own machine.
    static Process StartHelper()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "InstallHelper"))) dir = dir.Parent!;
        var exe = Path.Combine(dir.FullName, "InstallHelper", "bin", "Debug", "net48", "InstallHelper.exe");
        return Process.Start("mono", $"\"{exe}\"");
    }

    // Sends one request the way the service does: installer path, then its arguments, one line each.
    // The helper opens a new pipe after each answer, so a request that reaches the old one is sent again.
    static string? Send(string installerPath, string arguments)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", "InstallHelperPipe", PipeDirection.InOut);
                pipe.Connect(10000);
                var writer = new StreamWriter(pipe) { AutoFlush = true };
                writer.WriteLine(installerPath);
                writer.WriteLine(arguments);
                if (installerPath == "") return null;
                var answer = new StreamReader(pipe).ReadLine();
                if (answer != null || attempt == 20) return answer;
            }
            catch (IOException) when (attempt < 20) { }
            Thread.Sleep(100);
        }
    }

    static void Run(Action<Process> steps)
    {
        using var helper = StartHelper();
        try { steps(helper); }
        finally { if (!helper.HasExited) helper.Kill(); }
    }

    [Fact]
    public void InstallerThatExitsZeroIsAnsweredSuccess() => Run(_ =>
        Assert.Equal("SUCCESS", Send("/bin/true", "")));

    [Fact]
    public void FailingOrMissingInstallerIsAnsweredFailureAndHelperGoesOn() => Run(_ =>
    {
        Assert.Equal("FAILURE", Send("/bin/sh", "-c \"exit 3\""));
        Assert.Equal("FAILURE", Send("/no/such/installer.exe", "/quiet"));
        Assert.Equal("SUCCESS", Send("/bin/sh", "-c \"exit 0\""));
    });

    [Fact]
    public void EmptyPathEndsHelper() => Run(helper =>
    {
        Assert.Equal("SUCCESS", Send("/bin/true", ""));
        // An empty path that reaches the pipe closed after the answer is lost unread, so it is sent again.
        int attempts = 0;
        do Send("", ""); while (!helper.WaitForExit(2000) && ++attempts < 5);
        // Once Main returns, Mono can still wait up to a minute for an idle pool thread before the process ends.
        Assert.True(helper.WaitForExit(60000));
    });
}
