/*
 * Detects whether a set of 32-bit runtime prerequisites is present: legacy DirectX 8/9 files and
 * five Visual C++ redistributables. It shows each one's state in the window and installs the
 * missing ones on request. Detection checks DLL files in the system folder and reads the 32-bit
 * registry view, and the same checks drive the status labels, the missing count and the list of
 * packages to install. Installing downloads each installer into a temp work folder, runs it
 * elevated with silent switches, and re-runs the checks after each step so the labels and progress
 * bar stay current. DirectX is always handled first, and its download link is scraped from the
 * download page at install time.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaVo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Describes one redistributable. Url and FileName give the download source and the local file
    /// name under the work folder. Arguments holds the silent-install switches passed to that
    /// installer. IsInstalled is called each time the package's state is needed, so nothing is
    /// cached.
    /// </summary>
    private sealed record Package(string Id, string Name, string Url, string FileName, string Arguments, Func<bool> IsInstalled);

    /// <summary>
    /// Expression-bodied, so a new array is built on every read. Entry order here is the install
    /// order used after DirectX.
    /// </summary>
    private Package[] Packages => new[]
    {
        new Package("vc2008", "Visual C++ 2008 SP1 x86", "https://download.microsoft.com/download/5/D/8/5D8C65CB-C849-4025-8E95-C3966CAFD8AE/vcredist_x86.exe", "vc2008_x86.exe", "/q /norestart", () => HasLegacyVcX86("2008")),
        new Package("vc2010", "Visual C++ 2010 SP1 x86", "https://download.microsoft.com/download/1/6/5/165255E7-1014-4D0A-B094-B6A430A6BFFC/vcredist_x86.exe", "vc2010_x86.exe", "/q /norestart", () => HasLegacyVcX86("2010")),
        new Package("vc2012", "Visual C++ 2012 Update 4 x86", "https://download.microsoft.com/download/1/6/B/16B06F60-3B20-4FF2-B699-5E9B7962F9AE/VSU_4/vcredist_x86.exe", "vc2012_x86.exe", "/install /quiet /norestart", () => HasLegacyVcX86("2012")),
        new Package("vc2013", "Visual C++ 2013 x86", "https://aka.ms/highdpimfc2013x86enu", "vc2013_x86.exe", "/install /quiet /norestart", () => HasLegacyVcX86("2013")),
        new Package("vc14", "Visual C++ 2015-2022 / v14 x86", "https://aka.ms/vs/17/release/vc_redist.x86.exe", "vc_redist_x86.exe", "/install /quiet /norestart", HasModernVcX86)
    };

    /// <summary>
    /// One client serves both the page scrape and every installer download.
    /// </summary>
    private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Downloaded installers and the extracted DirectX files live in this fixed subfolder of the
    /// user's temp directory.
    /// </summary>
    private readonly string _workDir = Path.Combine(Path.GetTempPath(), "DalderioPrerequisites");

    public MainWindow()
    {
        InitializeComponent();
        // This must exist before any download, because FileStream with FileMode.Create does not
        // create missing folders. It is a no-op if the folder already exists.
        Directory.CreateDirectory(_workDir);
        // Fills all status labels as soon as the window opens.
        CheckComponents();
    }

    private void Check_Click(object sender, RoutedEventArgs e) => CheckComponents();

    private void CheckComponents()
    {
        SetStatus(DxStatus, HasDirectXLegacy());
        SetStatus(Vc2008Status, HasLegacyVcX86("2008"));
        SetStatus(Vc2010Status, HasLegacyVcX86("2010"));
        SetStatus(Vc2012Status, HasLegacyVcX86("2012"));
        SetStatus(Vc2013Status, HasLegacyVcX86("2013"));
        SetStatus(VcModernStatus, HasModernVcX86());

        // GetMissingCount repeats every file and registry check rather than reusing the six
        // results above.
        int missing = GetMissingCount();
        if (missing == 0)
        {
            InfoText.Text = "Toate componentele sunt instalate ✓";
            CurrentTaskText.Text = "Sistem pregătit pentru Dalderio.";
            InstallProgress.Value = 100;
        }
        else
        {
            InfoText.Text = $"{missing} componente lipsesc.";
            CurrentTaskText.Text = "Apasă INSTALEAZĂ CE LIPSEȘTE.";
            InstallProgress.Value = 0;
        }
    }

    private int GetMissingCount()
    {
        // For example, with DirectX present and the 2008 and 2013 packages absent, the count is 0
        // + 2 = 2.
        return (HasDirectXLegacy() ? 0 : 1) + Packages.Count(p => !p.IsInstalled());
    }

    private static bool HasDirectXLegacy()
    {
        // On 64-bit Windows SystemX86 is the 32-bit system folder, so the 32-bit DLLs are what
        // gets checked. The fallback covers an empty result.
        string sys32 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
        if (string.IsNullOrWhiteSpace(sys32))
            sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System);

        string[] files =
        {
            Path.Combine(sys32, "d3d8.dll"),
            Path.Combine(sys32, "d3dx9_26.dll"),
            Path.Combine(sys32, "d3dx9_43.dll"),
            Path.Combine(sys32, "xinput1_3.dll")
        };

        // All four files must exist; if any one is absent, DirectX counts as missing.
        return files.All(File.Exists);
    }

    private static bool HasLegacyVcX86(string year)
    {
        // Matches, case-insensitively, any product name containing all three required substrings
        // and none of the architecture markers. For example, a name like "Microsoft Visual C++
        // 2010 x86 Redistributable" matches for "2010", while its x64 counterpart is rejected.
        return FindInstalledProduct32(displayName =>
        {
            string d = displayName.ToLowerInvariant();
            return d.Contains("microsoft visual c++")
                && d.Contains(year)
                && d.Contains("redistributable")
                && !d.Contains("x64")
                && !d.Contains("ia64")
                && !d.Contains("arm");
        });
    }

    private static bool HasModernVcX86()
    {
        using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using RegistryKey? runtime = hklm.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86");
        // A DWORD value Installed equal to 1 under the v14 runtime key skips the registry scan. A
        // missing key, a value of another type, or any other number falls through to the name
        // match.
        if (runtime?.GetValue("Installed") is int i && i == 1)
            return true;

        // This fallback name match accepts any of the four years. Unlike the legacy check, it does
        // not exclude "ia64".
        return FindInstalledProduct32(displayName =>
        {
            string d = displayName.ToLowerInvariant();
            return d.Contains("microsoft visual c++")
                && (d.Contains("2015") || d.Contains("2017") || d.Contains("2019") || d.Contains("2022"))
                && d.Contains("redistributable")
                && !d.Contains("x64")
                && !d.Contains("arm");
        });
    }

    /// <summary>
    /// Walks two HKLM lists in the 32-bit view and returns true on the first name the predicate
    /// accepts: uninstall entries by DisplayName, then Installer products by ProductName. Absent
    /// keys are skipped, and entries without a non-blank string name are ignored.
    /// </summary>
    private static bool FindInstalledProduct32(Func<string, bool> predicate)
    {
        string[] uninstallPaths =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\Classes\Installer\Products"
        };

        using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        // With RegistryView.Registry32, 64-bit Windows redirects this read to the WOW6432Node
        // branch, where 32-bit installers register.
        using (RegistryKey? uninstall = hklm.OpenSubKey(uninstallPaths[0]))
        {
            if (uninstall is not null)
            {
                foreach (string subName in uninstall.GetSubKeyNames())
                {
                    using RegistryKey? app = uninstall.OpenSubKey(subName);
                    string? name = app?.GetValue("DisplayName") as string;
                    if (!string.IsNullOrWhiteSpace(name) && predicate(name))
                        return true;
                }
            }
        }

        using (RegistryKey? products = hklm.OpenSubKey(uninstallPaths[1]))
        {
            if (products is not null)
            {
                foreach (string subName in products.GetSubKeyNames())
                {
                    using RegistryKey? product = products.OpenSubKey(subName);
                    string? name = product?.GetValue("ProductName") as string;
                    if (!string.IsNullOrWhiteSpace(name) && predicate(name))
                        return true;
                }
            }
        }

        return false;
    }

    private static void SetStatus(TextBlock target, bool ok)
    {
        target.Text = ok ? "INSTALAT ✓" : "LIPSEȘTE";
        target.Foreground = ok ? Brushes.LimeGreen : Brushes.OrangeRed;
    }

    /// <summary>
    /// An async void event handler. Awaits hand control back to the UI thread, so both buttons stay
    /// disabled until the finally block to block a second run or a re-check mid-install. Any
    /// exception thrown inside the try, including a declined elevation prompt, ends the run with an
    /// error message box.
    /// </summary>
    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        InstallButton.IsEnabled = false;
        CheckButton.IsEnabled = false;

        try
        {
            // A snapshot taken once. A package that becomes detectable partway through is still
            // downloaded and run later in the loop.
            var missingPackages = Packages.Where(p => !p.IsInstalled()).ToList();
            bool needDirectX = !HasDirectXLegacy();
            // This total is the progress denominator. For example, DirectX plus three packages
            // gives 4, so each finished step adds 25 to the bar.
            int total = missingPackages.Count + (needDirectX ? 1 : 0);

            if (total == 0)
            {
                CheckComponents();
                MessageBox.Show("Toate componentele sunt deja instalate.", "Dalderio",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int completed = 0;
            InstallProgress.Value = 0;

            if (needDirectX)
            {
                CurrentTaskText.Text = "Se instalează DirectX 8/9 Legacy...";
                await InstallDirectXAsync();
                completed++;
                InstallProgress.Value = completed * 100.0 / total;
                CheckComponents();
            }

            foreach (var pkg in missingPackages)
            {
                CurrentTaskText.Text = $"Se descarcă: {pkg.Name}";
                string local = Path.Combine(_workDir, pkg.FileName);
                // An earlier file with the same name is overwritten, because DownloadAsync opens
                // the file with FileMode.Create.
                await DownloadAsync(pkg.Url, local);

                CurrentTaskText.Text = $"Se instalează: {pkg.Name}";
                int exit = await RunInstallerAsync(local, pkg.Arguments);

                // Only 0, 1638 and 3010 are accepted. Any other code jumps to the catch block, and
                // the remaining packages are not attempted.
                if (exit != 0 && exit != 1638 && exit != 3010)
                    throw new InvalidOperationException($"{pkg.Name} a returnat codul {exit}.");

                // A fixed 1.2 s pause runs before the progress update and re-check.
                await Task.Delay(1200);
                completed++;
                InstallProgress.Value = completed * 100.0 / total;
                CheckComponents();
            }

            CheckComponents();
            // The final recount picks the message. An installer that returned an accepted code but
            // whose component is still undetected lands in the warning branch.
            int stillMissing = GetMissingCount();
            if (stillMissing == 0)
            {
                CurrentTaskText.Text = "Toate componentele sunt instalate ✓";
                InfoText.Text = "Gata. Recomand restartarea Windows înainte de joc.";
                MessageBox.Show("Toate componentele necesare au fost detectate ca instalate.\n\nRepornește Windows înainte de a porni Dalderio.",
                    "Dalderio", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                CurrentTaskText.Text = "Unele componente nu au putut fi confirmate.";
                InfoText.Text = $"{stillMissing} componente încă apar ca lipsă.";
                MessageBox.Show("Instalarea s-a terminat, dar unele componente încă nu sunt detectate.\n\nRepornește Windows și apasă VERIFICĂ din nou.",
                    "Dalderio", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            CurrentTaskText.Text = "Instalarea s-a oprit.";
            MessageBox.Show("Nu am putut instala toate componentele.\n\n" + ex.Message,
                "Dalderio - Componente", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            InstallButton.IsEnabled = true;
            CheckButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// ResponseHeadersRead lets the body stream straight to disk instead of being buffered in
    /// memory. A non-success status throws before the destination file is created.
    /// </summary>
    private async Task DownloadAsync(string url, string destination)
    {
        using HttpResponseMessage response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        await using Stream input = await response.Content.ReadAsStreamAsync();
        await using FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        await input.CopyToAsync(output);
    }

    private static async Task<int> RunInstallerAsync(string fileName, string arguments)
    {
        // Verb "runas" requests elevation, which works only together with UseShellExecute true. If
        // the user declines the prompt, Process.Start throws and the caller's catch reports it.
        var info = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = true,
            Verb = "runas"
        };

        using Process? process = Process.Start(info);
        // Process.Start can return null when shell execution starts no new process.
        if (process is null)
            throw new InvalidOperationException("Installerul nu a putut fi pornit.");

        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    /// <summary>
    /// Works in two stages: the self-extracting package is unpacked into a fresh folder, then
    /// DXSETUP.exe from that folder runs silently. The folder is deleted first so files from an
    /// earlier run cannot satisfy the DXSETUP.exe check.
    /// </summary>
    private async Task InstallDirectXAsync()
    {
        string redist = Path.Combine(_workDir, "directx_Jun2010_redist.exe");
        string dxDir = Path.Combine(_workDir, "DirectX");

        if (Directory.Exists(dxDir))
            Directory.Delete(dxDir, true);
        Directory.CreateDirectory(dxDir);

        string url = await ResolveDirectXDownloadUrlAsync();
        await DownloadAsync(url, redist);

        // The extraction runs through the same elevated launch; /Q and /T give a quiet extraction
        // into dxDir.
        int extractCode = await RunInstallerAsync(redist, $"/Q /T:\"{dxDir}\"");
        if (extractCode != 0)
            throw new InvalidOperationException($"Extragerea DirectX a eșuat (cod {extractCode}).");

        string dxSetup = Path.Combine(dxDir, "DXSETUP.exe");
        if (!File.Exists(dxSetup))
            throw new FileNotFoundException("DXSETUP.exe nu a fost găsit.");

        int setupCode = await RunInstallerAsync(dxSetup, "/silent");
        if (setupCode != 0)
            throw new InvalidOperationException($"DirectX a returnat codul {setupCode}.");

        await Task.Delay(1200);
    }

    /// <summary>
    /// Loads the download page and returns the first matching link in its HTML. If the page no
    /// longer contains such a link, it throws and the whole install stops.
    /// </summary>
    private async Task<string> ResolveDirectXDownloadUrlAsync()
    {
        string pageUrl = "https://www.microsoft.com/en-us/download/details.aspx?id=8109";
        using HttpResponseMessage pageResponse = await _http.GetAsync(pageUrl);
        pageResponse.EnsureSuccessStatusCode();

        string html = await pageResponse.Content.ReadAsStringAsync();
        Match match = Regex.Match(
            html,
            @"https://download\.microsoft\.com/[^""'<> ]+/directx_Jun2010_redist\.exe",
            RegexOptions.IgnoreCase);

        if (!match.Success)
            throw new InvalidOperationException("Nu am putut obține linkul oficial DirectX de la Microsoft. Verifică conexiunea la internet și încearcă din nou.");

        // The matched text comes from HTML, so entities such as &amp; are decoded before the URL
        // is used.
        return WebUtility.HtmlDecode(match.Value);
    }
}
