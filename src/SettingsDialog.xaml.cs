/*
 * Stores the launcher's three settings as indented JSON in the user's local application data
 * folder and provides the dialog that edits them. The dialog fills its checkboxes from the file
 * when it is created. On save, it writes the file first and then adds or removes the launcher's
 * per-user startup entry in the registry. The main window calls LoadOrDefault too, so a missing or
 * unreadable file gives the defaults in both places.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace FennoTec;

public class LauncherSettings
{
    public bool AutoConnect { get; set; } = false;
    public bool LaunchOnStartup { get; set; } = false;
    /// <summary>
    /// This is the only setting that defaults to true; System.Text.Json leaves these defaults in
    /// place for any property missing from the file.
    /// </summary>
    public bool MinimizeOnConnect { get; set; } = true;
}

public partial class SettingsDialog : Window
{
    /// <summary>
    /// Uses the same FennoTec folder under local application data as the crash logs.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FennoTec", "settings.json");

    // Windows registry key:
    //   HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run
    // Adding a value here makes the launcher start when the user signs in.
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "FennoTec";

    public SettingsDialog()
    {
        InitializeComponent();
        Load();
    }

    private void DragBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            try { DragMove(); } catch { }
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The registry step swallows its own errors, so the warning shows only when building or
    /// writing the JSON file fails, and in that case the dialog stays open.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var settings = new LauncherSettings
            {
                AutoConnect = ChkAutoConnect.IsChecked == true,
                LaunchOnStartup = ChkLaunchOnStartup.IsChecked == true,
                MinimizeOnConnect = ChkMinimizeOnConnect.IsChecked == true
            };
            // The file is written before the registry entry, so a registry failure still leaves
            // the choice saved for the main window to read.
            Save(settings);
            ApplyStartupSetting(settings.LaunchOnStartup);
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Failed to save settings:\n\n" + ex.Message,
                "FennoTec",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    public static LauncherSettings LoadOrDefault()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                // A file containing JSON null deserializes to null, which is replaced with the
                // defaults; any read or parse error also falls through to the defaults.
                return JsonSerializer.Deserialize<LauncherSettings>(json) ?? new LauncherSettings();
            }
        }
        catch { }
        return new LauncherSettings();
    }

    private void Load()
    {
        var s = LoadOrDefault();
        ChkAutoConnect.IsChecked = s.AutoConnect;
        ChkLaunchOnStartup.IsChecked = s.LaunchOnStartup;
        ChkMinimizeOnConnect.IsChecked = s.MinimizeOnConnect;
    }

    private static void Save(LauncherSettings s)
    {
        // Creates the FennoTec folder on first save; the null-forgiving operator accepts the
        // nullable result of GetDirectoryName.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
    }

    // Manage the launcher's auto-start entry in
    //   HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run
    //   Name: "FennoTec"   Value: "<full path to launcher exe>"
    // Adding a value here makes Windows spawn the launcher every time the
    // user signs in. Removing it returns the launcher to manual start.
    //
    // The path is resolved from Environment.ProcessPath at save time.
    private static void ApplyStartupSetting(bool launchOnStartup)
    {
        try
        {
            // If the Run key does not exist, OpenSubKey returns null and nothing is changed.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (key is null) return;

            if (launchOnStartup)
            {
                // If both sources give no path, no entry is written, and the checkbox setting
                // stays only in the JSON file.
                var exePath = Environment.ProcessPath
                              ?? Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(exePath))
                {
                    // The quotes keep a path that contains spaces as one command.
                    key.SetValue(RunValue, $"\"{exePath}\"");
                }
            }
            else
            {
                // Unchecking the option when no entry exists does not throw, because of
                // throwOnMissingValue false.
                key.DeleteValue(RunValue, throwOnMissingValue: false);
            }
        }
        catch
        {
            // Ignore — the setting is still saved to settings.json.
        }
    }
}
