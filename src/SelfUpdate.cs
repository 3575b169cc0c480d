using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LunarLauncher;

public static class SelfUpdate
{
    public static async Task<bool> Check(Release release, Action<int> progress, Action readyToExit)
    {
        if (!Version.TryParse(release.Version, out var latest)) throw new InvalidDataException("Invalid launcher version.");
        if (latest <= new Version("1.0.1")) return false;
        var source = await UpdateFeed.Download(release, progress);
        // A unique folder per update lets the helper copy run while the launcher's own executable
        // is overwritten.
        var directory = Path.Combine(Paths.Root, "updater", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var helper = Path.Combine(directory, "LunarLauncher.exe");
        File.Copy(Application.ExecutablePath, helper);
        string[] args = ["--apply-update", Process.GetCurrentProcess().Id.ToString(), source, Application.ExecutablePath, release.Sha256];
        Process.Start(new ProcessStartInfo(helper, string.Join(" ", args.Select(Game.Quote))) { UseShellExecute = false, CreateNoWindow = true });
        readyToExit();
        // The launcher exits so the helper's wait on this process id can finish.
        Application.Exit();
        return true;
    }

    public static int Apply(string[] args)
    {
        try
        {
            if (args.Length != 5 || !Files.HashValid(args[4])) throw new InvalidDataException();
            int parent = int.Parse(args[1]);
            var source = Path.GetFullPath(args[2]);
            var destination = Path.GetFullPath(args[3]);
            var downloads = Path.Combine(Paths.Root, "downloads") + Path.DirectorySeparatorChar;
            // The source must resolve inside the downloads folder and hash to the expected value
            // before anything is touched; otherwise the catch reports failure and the existing
            // launcher stays.
            if (!source.StartsWith(downloads, StringComparison.OrdinalIgnoreCase) || Path.GetExtension(destination) != ".exe" || Files.Hash(source) != args[4]) throw new InvalidDataException();
            try
            {
                using var parentProcess = Process.GetProcessById(parent);
                // ArgumentException from GetProcessById means the parent already exited, which is
                // treated as closed and falls through to the swap.
                if (!string.Equals(parentProcess.MainModule!.FileName, destination, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
                if (!parentProcess.WaitForExit(30000)) throw new IOException("Launcher did not close.");
            }
            catch (ArgumentException) { }
            // Staging under a fresh name beside the destination keeps the copy on the same volume
            // for File.Replace and never collides with a leftover stage.
            var staged = destination + ".update-" + Guid.NewGuid().ToString("N");
            var backup = destination + ".previous";
            File.Copy(source, staged);
            // The hash is checked again after copying, so a file changed between the first check
            // and the copy is rejected.
            if (Files.Hash(staged) != args[4]) throw new InvalidDataException();
            if (File.Exists(backup)) File.Delete(backup);
            // File.Replace swaps in one step and keeps the old executable as the .previous backup.
            if (File.Exists(destination)) File.Replace(staged, destination, backup);
            else File.Move(staged, destination);
            Process.Start(new ProcessStartInfo(destination) { UseShellExecute = true });
            return 0;
        }
        catch
        {
            MessageBox.Show("The launcher update could not be installed. Your existing launcher and game have been kept. Move the launcher to a writable folder and try again.", "Lunar Launcher");
            return 1;
        }
    }
}
