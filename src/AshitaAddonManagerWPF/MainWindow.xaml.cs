/*
 * Main launcher window for an Ashita4 install located from the application folder. It lists addon
 * folders and plugin DLLs and keeps the enabled ones in two sets that mirror the load block of
 * scripts\default.txt, rewriting that block whenever an entry is enabled, disabled or saved.
 * Launching writes a login command into dalamund.ini and then starts Ashita-cli.exe. Other buttons
 * open the graphics settings and install dialogs, or read PlayOnline registry values to patch the
 * game folder from a downloaded ZIP and to start the gamepad tool.
 */
using Microsoft.Win32;
using System.Windows;
using System.Diagnostics;
using System.Net.Http;
using System.IO;
using System.Collections.Generic;
using System;
using System.Windows.Controls;
using System.IO.Compression;
using System.Linq;

namespace AshitaAddonManagerWPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Uses the same rule as the graphics window, two levels up from appDirectory, so both
        /// windows read and write the same dalamund.ini.
        /// </summary>
        private DirectoryInfo appParentDirectory => Directory.GetParent(appDirectory)?.Parent;
        private string ashita4FolderPath => $"{appParentDirectory}\\Ashita4";
        private string dalamundIniPath => ashita4FolderPath + "\\config\\boot\\dalamund.ini";
        private string AddonsFolderPath => ashita4FolderPath + "\\addons\\";
        private string PluginsFolderPath => ashita4FolderPath + "\\plugins\\";
        private string DefaultTxtPath => ashita4FolderPath + "\\scripts\\default.txt";

        /// <summary>
        /// Every path property is derived from this value on each access.
        /// </summary>
        private string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Both sets are filled from the load block of default.txt at each launch and then change
        /// only through the Enable and Disable buttons. UpdateDefaultTxt writes exactly their contents.
        /// </summary>
        private HashSet<string> enabledAddons = new HashSet<string>();
        private HashSet<string> enabledPlugins = new HashSet<string>();
        /// <summary>
        /// These names are left out of both lists. Addon folders are checked with ".lua" appended,
        /// and plugins are checked by their exact file name.
        /// </summary>
        private readonly HashSet<string> hiddenFiles = new HashSet<string> { "hiddenAddon.lua", "thirdparty.dll" };

        public MainWindow()
        {
            InitializeComponent();
            // The enabled sets must be filled before the lists are built, because each list item's
            // status text is read from them.
            LoadEnabledFromDefaultTxt();
            LoadAddons();
            LoadPlugins();
        }

        private void btnLaunch_Click(object sender, RoutedEventArgs e)
        {
            // The two steps run in order, and the CLI still starts when updating the ini failed,
            // since that failure is only reported.
            UpdateDalamundIni(txtUsername.Text, txtPassword.Password);
            RunAshitaCli();
        }

        private void btnEnableAddon_Click(object sender, RoutedEventArgs e)
        {
            if (listBoxAddons.SelectedItem != null)
            {
                // Items have the form "name  - (Enabled)", so the first space-separated word is
                // the name. A name that contains a space is cut at its first word.
                var selectedAddon = listBoxAddons.SelectedItem.ToString().Split(' ')[0];
                // HashSet.Add ignores a name that is already enabled, so pressing Enable again
                // adds no duplicate load line.
                enabledAddons.Add(selectedAddon);
                // default.txt is rewritten and the list rebuilt at once, so the status text
                // follows the file. If the section header is missing, the set still changes but
                // the file does not.
                UpdateDefaultTxt();
                LoadAddons();
            }
        }

        private void btnDisableAddon_Click(object sender, RoutedEventArgs e)
        {
            if (listBoxAddons.SelectedItem != null)
            {
                var selectedAddon = listBoxAddons.SelectedItem.ToString().Split(' ')[0];
                // Removing a name that is not in the set does nothing, but the file is still
                // rewritten.
                enabledAddons.Remove(selectedAddon);
                UpdateDefaultTxt();
                LoadAddons();
            }
        }

        private void btnRefreshAddon_Click(object sender, RoutedEventArgs e)
        {
            LoadAddons();
        }

        private void btnSaveAddon_Click(object sender, RoutedEventArgs e)
        {
            // This button and the plugin Save button share the same rewrite, so either one saves
            // both addons and plugins.
            if (UpdateDefaultTxt())
                MessageBox.Show("Addons saved.");
        }

        /// <summary>
        /// Path.GetFileName takes the last URL segment, so a URL ending in /owner/myaddon installs
        /// into addons\myaddon. A trailing slash leaves the name empty and targets the addons
        /// folder itself.
        /// </summary>
        private void btnInstallAddon_Click(object sender, RoutedEventArgs e)
        {
            // Each addon is a repository and lands in its own folder, named as the repository.
            OpenInstallProgressWindow(txtAddonUrl.Text, AddonsFolderPath + Path.GetFileName(txtAddonUrl.Text));
            // ShowDialog is modal, so the list is refreshed only after the install window closes.
            LoadAddons();
        }

        private void btnEnablePlugin_Click(object sender, RoutedEventArgs e)
        {
            if (listBoxPlugins.SelectedItem != null)
            {
                var selectedPlugin = listBoxPlugins.SelectedItem.ToString().Split(' ')[0];
                enabledPlugins.Add(selectedPlugin);
                UpdateDefaultTxt();
                LoadPlugins();
            }
        }

        private void btnDisablePlugin_Click(object sender, RoutedEventArgs e)
        {
            if (listBoxPlugins.SelectedItem != null)
            {
                var selectedPlugin = listBoxPlugins.SelectedItem.ToString().Split(' ')[0];
                enabledPlugins.Remove(selectedPlugin);
                UpdateDefaultTxt();
                LoadPlugins();
            }
        }

        private void btnRefreshPlugin_Click(object sender, RoutedEventArgs e)
        {
            LoadPlugins();
        }

        private void btnSavePlugin_Click(object sender, RoutedEventArgs e)
        {
            if (UpdateDefaultTxt())
                MessageBox.Show("Plugins saved.");
        }

        private void btnInstallPlugin_Click(object sender, RoutedEventArgs e)
        {
            // Plugins go straight into the plugins folder, with no per-item subfolder.
            OpenInstallProgressWindowForFile(txtPluginUrl.Text, PluginsFolderPath);
            LoadPlugins();
        }

        private void OpenGameGraphics_Click(object sender, RoutedEventArgs e)
        {
            var gameGraphicsWindow = new Ashita4Launcher.GameGraphicsWindow();
            gameGraphicsWindow.ShowDialog();
        }

        private void LoadAddons()
        {
            // When the folder is missing, the list is left as it was rather than cleared.
            if (Directory.Exists(AddonsFolderPath))
            {
                listBoxAddons.Items.Clear();
                var addons = Directory.GetDirectories(AddonsFolderPath)
                                      .Select(Path.GetFileName)
                                      .Where(addon => !hiddenFiles.Contains(addon + ".lua"))
                                      .ToList();

                foreach (var addon in addons)
                {
                    // The status is an exact, case-sensitive match of the folder name against
                    // enabledAddons.
                    string status = enabledAddons.Contains(addon) ? " - (Enabled)" : " - (Disabled)";
                    listBoxAddons.Items.Add(addon + " " + status);
                }
            }
        }

        private void LoadPlugins()
        {
            if (Directory.Exists(PluginsFolderPath))
            {
                listBoxPlugins.Items.Clear();
                // Only top-level *.dll files are listed. The status compares the full file name
                // including the extension, so a "/load" line written without ".dll" shows its
                // plugin as Disabled.
                var plugins = Directory.GetFiles(PluginsFolderPath, "*.dll")
                                       .Select(Path.GetFileName)
                                       .Where(plugin => !hiddenFiles.Contains(plugin))
                                       .ToList();

                foreach (var plugin in plugins)
                {
                    string status = enabledPlugins.Contains(plugin) ? " - (Enabled)" : " - (Disabled)";
                    listBoxPlugins.Items.Add(plugin + " " + status);
                }
            }
        }

        /// <summary>
        /// Reads the "/addon load" and "/load" lines of the block that UpdateDefaultTxt rewrites,
        /// so entries already enabled in default.txt are kept.
        /// </summary>
        private void LoadEnabledFromDefaultTxt()
        {
            if (!File.Exists(DefaultTxtPath)) return;

            var lines = File.ReadAllLines(DefaultTxtPath);
            // The header is the first line that, once trimmed, starts with # and contains the
            // section title.
            int headerIndex = Array.FindIndex(lines, line => line.Trim().Contains("Load Plugins and Addons") && line.Trim().StartsWith("#"));
            if (headerIndex == -1) return;

            // Scanning starts four lines below the header, which is where UpdateDefaultTxt
            // inserts, and runs to the end of the file. Only unindented lines with a space after
            // the command are read, and the remainder is trimmed and used as the name.
            for (int i = headerIndex + 4; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("/addon load "))
                    enabledAddons.Add(lines[i].Substring("/addon load ".Length).Trim());
                else if (lines[i].StartsWith("/load "))
                    enabledPlugins.Add(lines[i].Substring("/load ".Length).Trim());
            }
        }

        /// <summary>
        /// Replaces only the first line starting with "command =", building it from the typed
        /// username and the password in double quotes. With no such line, the file is written back
        /// unchanged.
        /// </summary>
        private void UpdateDalamundIni(string username, string password)
        {
            try
            {
                var lines = File.ReadAllLines(dalamundIniPath);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].StartsWith("command ="))
                    {
                        lines[i] = $"command = --server login.host.example --user {username} --password \"{password}\"";
                        break;
                    }
                }
                File.WriteAllLines(dalamundIniPath, lines);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error updating dalamund.ini: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RunAshitaCli()
        {
            try
            {
                // Ashita-cli.exe is started with the ini file name only and the Ashita4 folder as
                // its working directory. The launcher does not wait for it to exit.
                Process.Start(new ProcessStartInfo
                {
                    FileName = ashita4FolderPath + "\\Ashita-cli.exe",
                    Arguments = "dalamund.ini",
                    WorkingDirectory = ashita4FolderPath
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error running Ashita CLI: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds the load block in default.txt from the two sets. Every "/addon load" and
        /// "/load" line from the insertion point to the end of the file is removed, then addons and
        /// then plugins are inserted there. Returns false, writing nothing, when the section header
        /// is not found.
        /// </summary>
        private bool UpdateDefaultTxt()
        {
            // A missing default.txt leaves the list empty, so the header search fails and the
            // error box below is shown.
            var lines = new List<string>();
            bool sectionFound = false;
            int insertIndex = -1;

            if (File.Exists(DefaultTxtPath))
            {
                lines.AddRange(File.ReadLines(DefaultTxtPath));
            }

            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Trim().Contains("Load Plugins and Addons") && lines[i].Trim().StartsWith("#"))
                {
                    sectionFound = true;
                    // The block starts four lines below the section header, leaving the header and
                    // the next three lines in place. A header at index 10 puts the first load line
                    // at index 14; a header among the last three lines puts the block at the end.
                    insertIndex = Math.Min(i + 4, lines.Count);
                    break;
                }
            }

            if (sectionFound && insertIndex != -1)
            {
                // RemoveAt shifts later lines up, so i is stepped back to check the same index
                // again. These prefixes have no trailing space, so any line starting with "/load"
                // or "/addon load" after the insertion point is removed.
                for (int i = insertIndex; i < lines.Count; i++)
                {
                    if (lines[i].StartsWith("/addon load") || lines[i].StartsWith("/load"))
                    {
                        lines.RemoveAt(i);
                        i--;
                    }
                }

                // HashSet enumeration order is unspecified, so lines are written in no guaranteed
                // order. insertIndex advances so each new line follows the previous one, with
                // addons before plugins.
                foreach (var addon in enabledAddons)
                {
                    lines.Insert(insertIndex++, "/addon load " + addon);
                }

                foreach (var plugin in enabledPlugins)
                {
                    lines.Insert(insertIndex++, "/load " + plugin);
                }
            }
            else
            {
                MessageBox.Show("Unable to find the '# Load Plugins and Addons' section in default.txt.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            File.WriteAllLines(DefaultTxtPath, lines);
            return true;
        }

        /// <summary>
        /// Steps run in order: the archive is extracted over the install folder, then ROM\0\0.dat
        /// is removed, then pol.exe is offered for a file check. A failed extraction or delete
        /// returns before the next step, but a missing file does not.
        /// </summary>
        private void FixFinalFantasyXI(string zipFilePath)
        {
            const string registryKeyPath = @"SOFTWARE\WOW6432Node\PlayOnlineUS\InstallFolder";
            // The value named 0001 is used as the game install folder and 1000 as the folder that
            // holds pol.exe. Both must be found before any file is touched.
            string installFolder = GetInstallFolderFromRegistry(registryKeyPath, "0001");
            string polFolder = GetInstallFolderFromRegistry(registryKeyPath, "1000");

            if (string.IsNullOrEmpty(installFolder))
            {
                MessageBox.Show("Could not find the FFXI install folder in the registry.");
                return;
            }
            if (string.IsNullOrEmpty(polFolder))
            {
                MessageBox.Show("Could not find pol.exe folder path in the registry.");
                return;
            }

            // ExtractZipFile reports its own errors, and a failed extraction stops here before
            // 0.dat is removed.
            if (!ExtractZipFile(zipFilePath, installFolder)) return;
            string fileToDelete = Path.Combine(installFolder, "ROM", "0", "0.dat");
            if (File.Exists(fileToDelete))
            {
                try
                {
                    File.Delete(fileToDelete);
                    MessageBox.Show("File 'ROM\\0\\0.dat' deleted successfully.");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error deleting file: " + ex.Message);
                    return;
                }
            }
            else
            {
                MessageBox.Show("File 'ROM\\0\\0.dat' not found.");
            }

            // pol.exe is looked for in the second registry folder, not in the install folder, and
            // it is started only if the user answers Yes.
            string polExePath = Path.Combine(polFolder, "pol.exe");
            if (File.Exists(polExePath))
            {
                MessageBoxResult result = MessageBox.Show("Do you want to run PlayOnline (pol.exe) to check files?", "Run PlayOnline", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        RunPolExe(polExePath);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error launching pol.exe: " + ex.Message);
                    }
                }
            }
            else
            {
                MessageBox.Show("pol.exe not found at path: " + polExePath);
            }
        }

        private void RunPolExe(string polExePath)
        {
            try
            {
                string quotedPolExePath = "\"" + polExePath + "\"";
                // The quoted path is started through the shell with the runas verb, which asks
                // Windows for elevation. Declining the prompt throws, and the catch below reports
                // it.
                Process.Start(new ProcessStartInfo
                {
                    FileName = quotedPolExePath,
                    UseShellExecute = true,
                    Verb = "runas"
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error launching pol.exe: " + ex.Message);
            }
        }

        private void RunFFXiPadConfig()
        {
            const string registryKeyPath = @"SOFTWARE\WOW6432Node\PlayOnlineUS\InstallFolder";
            string installFolder = GetInstallFolderFromRegistry(registryKeyPath, "0001");
            if (string.IsNullOrEmpty(installFolder))
            {
                MessageBox.Show("Could not find the FFXI install folder in the registry.");
                return;
            }

            // The tool is expected in ToolsUS under the install folder, read from the same
            // registry value that FixFinalFantasyXI uses.
            string padConfigPath = Path.Combine(installFolder, "ToolsUS\\FFXiPadConfig.exe");
            if (File.Exists(padConfigPath))
            {
                try
                {
                    RunFFXiPadConfigExe(padConfigPath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error launching FFXiPadConfig.exe: " + ex.Message);
                }
            }
            else
            {
                MessageBox.Show("FFXiPadConfig.exe not found at path: " + padConfigPath);
            }
        }

        private void RunFFXiPadConfigExe(string padConfigExePath)
        {
            try
            {
                string quotedPadConfigExePath = "\"" + padConfigExePath + "\"";
                Process.Start(new ProcessStartInfo
                {
                    FileName = quotedPadConfigExePath,
                    UseShellExecute = true,
                    Verb = "runas"
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error launching FFXiPadConfig.exe: " + ex.Message);
            }
        }

        private string GetInstallFolderFromRegistry(string registryKeyPath, string registryValueName)
        {
            try
            {
                // HKLM is opened in the 32-bit registry view. Null is returned when the key is
                // absent, when the value is absent or not a string, or when an exception occurs,
                // and callers treat null as not found.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey key = baseKey.OpenSubKey(registryKeyPath))
                {
                    if (key != null)
                    {
                        return key.GetValue(registryValueName) as string;
                    }
                }
            }
            catch (Exception)
            {
                // Suppress exception messages
            }
            return null;
        }

        private bool ExtractZipFile(string zipFile, string extractTo)
        {
            try
            {
                // The target folder is created if needed. The overwrite flag lets archive entries
                // replace existing files at the same paths.
                if (!Directory.Exists(extractTo))
                {
                    Directory.CreateDirectory(extractTo);
                }

                ZipFile.ExtractToDirectory(zipFile, extractTo, true);
                MessageBox.Show("Files have been extracted and replaced.");
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred while extracting the ZIP file: " + ex.Message);
                return false;
            }
        }

        private void OpenInstallProgressWindow(string repoUrl, string targetFolder)
        {
            // The dialog blocks until it is closed. The third argument is false here and true in
            // the file variant below, and that is the only difference between the two.
            var installProgressWindow = new Ashita4Launcher.InstallProgressWindow(repoUrl, targetFolder, false);
            installProgressWindow.ShowDialog();
        }

        private void OpenInstallProgressWindowForFile(string fileUrl, string targetFolder)
        {
            var installProgressWindow = new Ashita4Launcher.InstallProgressWindow(fileUrl, targetFolder, true);
            installProgressWindow.ShowDialog();
        }

        private void btnFixFFXI_Click(object sender, RoutedEventArgs e)
        {
            // The patch archive is expected at Downloads\FFXI-Patch.zip in the user profile. If it
            // is absent, extraction fails, its error is shown and nothing is deleted.
            string zipFilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads\\FFXI-Patch.zip";
            FixFinalFantasyXI(zipFilePath);
        }

        private void btnGamePadTool_Click(object sender, RoutedEventArgs e)
        {
            RunFFXiPadConfig();
        }
    }
}
