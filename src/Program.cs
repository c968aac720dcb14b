/*
 * Shows a fixed splash window, unpacks a zip archive embedded as a manifest resource into a new
 * GUID-named folder under the user's local application data, starts the packaged executable from
 * there, waits for it to exit, then deletes the folder and closes. Extraction runs on a
 * thread-pool task and sends per-entry percentages back to the progress bar through Progress<int>.
 * Launch, Extract and Cleanup share runDirectory: Extract sets it and Cleanup removes what it
 * names. Each stage is appended to a small log file in a logs folder beside the runs folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Launcher());
    }
}

internal sealed class Launcher : Form
{
    private const string AppTitle = "Fenlerex 담당자 원격지원";
    private const string PackageFolder = "Fenlerex-employee";
    private const string AppExecutable = "fenlerex_employee.exe";
    private readonly Label status = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    /// <summary>
    /// Each launch gets its own subfolder here; the log folder is this folder's sibling.
    /// </summary>
    private readonly string runRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FenlerexRemoteSupport", "runs");
    /// <summary>
    /// Stays null until Extract creates the folder, so Cleanup knows whether there is anything to
    /// remove.
    /// </summary>
    private string runDirectory;

    public Launcher()
    {
        Text = AppTitle;
        ClientSize = new Size(460, 222);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // Without a control box the user cannot close the window mid-extraction; it closes only
        // from Launch's finally block.
        ControlBox = false;
        BackColor = Color.White;
        Font = new Font("맑은 고딕", 10F);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var logo = new PictureBox { Left = 24, Top = 17, Width = 182, Height = 61, SizeMode = PictureBoxSizeMode.Zoom };
        // GDI+ needs the source stream to stay open for an image loaded from it, so the image is
        // copied into a new Bitmap and both the stream and the original can be disposed.
        using (Stream logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Fenlerex.Logo"))
        using (Image logoImage = Image.FromStream(logoStream))
            logo.Image = new Bitmap(logoImage);
        Controls.Add(logo);
        var title = new Label
        {
            Text = "원격지원 프로그램을 준비하고 있습니다.",
            Left = 27, Top = 93, Width = 410, Height = 26,
            Font = new Font(Font, FontStyle.Bold),
            ForeColor = Color.FromArgb(29, 48, 84)
        };
        Controls.Add(title);
        status.SetBounds(27, 125, 410, 25);
        status.Text = "잠시만 기다려 주세요. 준비가 끝나면 자동으로 열립니다.";
        status.ForeColor = Color.FromArgb(85, 103, 130);
        status.Font = new Font("맑은 고딕", 9F);
        Controls.Add(status);
        progress.SetBounds(27, 170, 405, 8);
        Controls.Add(progress);
        // Starting from Shown rather than the constructor lets the window paint before any work
        // begins.
        Shown += async delegate { await Launch(); };
    }

    private async Task Launch()
    {
        string application = null;
        try
        {
            WriteDiagnostic("starting");
            // The Progress object is created on the UI thread, so its callback updates the bar
            // there even though Extract reports from a worker thread.
            var report = new Progress<int>(percent => progress.Value = Math.Min(100, percent));
            application = await Task.Run(() => Extract(report));
            status.Text = "원격지원 프로그램을 여는 중입니다.";
            var info = new ProcessStartInfo(application);
            info.WorkingDirectory = Path.GetDirectoryName(application);
            info.UseShellExecute = false;
            using (Process app = Process.Start(info))
            {
                if (app == null) throw new IOException("The client process did not start.");
                WriteDiagnostic("app_started");
                // Hiding instead of closing keeps the message loop alive while the child runs.
                Hide();
                await Task.Run(delegate { app.WaitForExit(); });
                // The uint cast prints negative exit codes as unsigned hex, so -1 shows as
                // 0xFFFFFFFF.
                string code = "0x" + ((uint)app.ExitCode).ToString("X8");
                WriteDiagnostic("app_exited " + code);
                if (app.ExitCode != 0)
                    MessageBox.Show(
                        "원격지원 프로그램이 예기치 않게 종료되었습니다.\n" +
                        "프로그램을 다시 실행해 주세요. 계속 발생하면 담당자에게 종료 코드를 알려 주세요.\n\n" +
                        "종료 코드: " + code,
                        AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged and shown, not its message.
            WriteDiagnostic("launch_failed " + ex.GetType().Name);
            MessageBox.Show(
                "프로그램을 실행하지 못했습니다. 파일을 다시 다운로드해 실행해 주세요.\n" +
                "계속 발생하면 담당자에게 아래 오류 종류를 알려 주세요.\n\n" +
                ex.GetType().Name,
                AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // This runs after success and failure alike, including failures before runDirectory
            // was set.
            Cleanup();
            Close();
        }
    }

    private void WriteDiagnostic(string state)
    {
        try
        {
            string logDirectory = Path.Combine(Path.GetDirectoryName(runRoot), "logs");
            Directory.CreateDirectory(logDirectory);
            string path = Path.Combine(logDirectory, "Fenlerex-employee-launcher.log");
            // Past 128 KiB (131072 bytes) the log is deleted and restarted, not rotated.
            if (File.Exists(path) && new FileInfo(path).Length > 128 * 1024)
                File.Delete(path);
            File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " v0.3.0 " + state + Environment.NewLine);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private string Extract(IProgress<int> report)
    {
        Directory.CreateDirectory(runRoot);
        runDirectory = Path.Combine(runRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(runDirectory);
        AssertNoLink(runDirectory);
        // The trailing separator stops a sibling such as runs\abcX from matching the prefix
        // runs\abc.
        string rootPath = Path.GetFullPath(runDirectory) + Path.DirectorySeparatorChar;
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Fenlerex.AppPayload"))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
        {
            int copied = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                // Every entry must sit inside the package folder and contain no colon, which
                // excludes drive letters and alternate data streams; one bad entry aborts the
                // whole extraction.
                if (!relative.StartsWith(PackageFolder + Path.DirectorySeparatorChar,
                        StringComparison.Ordinal) || relative.Contains(":"))
                {
                    throw new InvalidDataException("Unexpected payload entry.");
                }
                // GetFullPath resolves "..", so an entry like package\..\..\x ends up outside
                // rootPath and fails the next check.
                string target = Path.GetFullPath(Path.Combine(runDirectory, relative));
                if (!target.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Invalid payload path.");
                // A zip entry with an empty Name is a directory entry, since its FullName ends in
                // a slash.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(target);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // The parent chain is checked again after creation, before any file is written
                    // into it.
                    AssertNoLink(Path.GetDirectoryName(target));
                    using (Stream input = entry.Open())
                    using (Stream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        input.CopyTo(output);
                    }
                }
                // Integer percentage per entry: the 3rd of 8 entries gives 300/8 = 37, and the
                // last entry gives 100.
                report.Report(++copied * 100 / archive.Entries.Count);
            }
        }
        string application = Path.Combine(runDirectory, PackageFolder, AppExecutable);
        if (!File.Exists(application)) throw new FileNotFoundException("Application executable is missing.");
        return application;
    }

    /// <summary>
    /// Walks from the path up to the drive root and throws if any level is a reparse point.
    /// </summary>
    private static void AssertNoLink(string path)
    {
        var directory = new DirectoryInfo(path);
        while (directory != null)
        {
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("A linked extraction directory is not supported.");
            directory = directory.Parent;
        }
    }

    private void Cleanup()
    {
        if (runDirectory == null || !Directory.Exists(runDirectory)) return;
        try
        {
            string rootPath = Path.GetFullPath(runRoot) + Path.DirectorySeparatorChar;
            string targetPath = Path.GetFullPath(runDirectory);
            Guid ignored;
            // Deletes only a folder inside runRoot whose own name parses as a 32-digit GUID, the
            // shape Extract creates.
            if (!targetPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase) ||
                !Guid.TryParseExact(Path.GetFileName(targetPath), "N", out ignored)) return;
            AssertNoLink(targetPath);
            // Any link found inside leaves the entire folder in place, so the recursive delete
            // never runs over one.
            if (ContainsLink(targetPath)) return;
            Directory.Delete(targetPath, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Depth-first search that returns true at the first reparse point, before it would descend
    /// into it.
    /// </summary>
    private static bool ContainsLink(string path)
    {
        foreach (string item in Directory.EnumerateFileSystemEntries(path))
        {
            FileAttributes attr = File.GetAttributes(item);
            if ((attr & FileAttributes.ReparsePoint) != 0) return true;
            if ((attr & FileAttributes.Directory) != 0 && ContainsLink(item)) return true;
        }
        return false;
    }
}
