/*
 * Stand-in for the app's installer program, an outside tool: it unpacks an update package over the
 * install folder and, when given a process id and a command, waits for that process to exit and
 * starts the app again.
 * Arguments: <package.zip> <install folder> [<process id> <command> [<arguments>...]]
 */
using System.Diagnostics;
using System.IO.Compression;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Ixvidor.Installer <package.zip> <install folder> [<process id> <command> [<arguments>...]]");
    return 2;
}
if (args.Length >= 4)
{
    try
    {
        using var running = Process.GetProcessById(int.Parse(args[2]));
        running.WaitForExit();
    }
    catch (ArgumentException)
    {
        // The process has already exited.
    }
}
// Files of an app that is still closing can stay locked for a moment.
for (var attempt = 1; ; attempt++)
{
    try
    {
        ZipFile.ExtractToDirectory(args[0], args[1], overwriteFiles: true);
        break;
    }
    catch (IOException) when (attempt < 20)
    {
        Thread.Sleep(500);
    }
}
File.Delete(args[0]);
if (args.Length >= 4)
{
    var restart = new ProcessStartInfo(args[3]) { UseShellExecute = false, WorkingDirectory = args[1] };
    foreach (var argument in args.Skip(4)) restart.ArgumentList.Add(argument);
    Process.Start(restart)?.Dispose();
}
return 0;
