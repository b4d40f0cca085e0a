/*
 * Edits a fixed set of keys in the Ashita4 dalamund.ini boot file through text boxes and combo
 * boxes. The constructor fills every control with built-in defaults and then overwrites them with
 * any matching keys in the file, so a key missing from the file keeps its default. Saving reads
 * the file again and rewrites only the recognised key lines in place, keeping all other lines and
 * their order. Reset changes only the controls, and the file is untouched until the next save.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Ashita4Launcher
{
    public partial class GameGraphicsWindow : Window
    {
        /// <summary>
        /// Recomputed on each access from appDirectory. With a base directory that ends in a
        /// separator, such as C:\Games\Launcher\, GetParent yields C:\Games\Launcher and Parent
        /// yields C:\Games, so the Ashita4 folder resolves to C:\Games\Ashita4.
        /// </summary>
        private DirectoryInfo appParentDirectory => Directory.GetParent(appDirectory)?.Parent;
        private string ashita4FolderPath => $"{appParentDirectory}\\Ashita4";
        private string dalamundIniPath => ashita4FolderPath + "\\config\\boot\\dalamund.ini";

        private string appDirectory = AppDomain.CurrentDomain.BaseDirectory;

        public GameGraphicsWindow()
        {
            InitializeComponent();
            // Defaults must be set before the file is read. If the two calls were swapped, the
            // defaults would overwrite the values loaded from the file.
            LoadDefaultSettings();
            LoadIniSettings(dalamundIniPath);
        }

        private void LoadDefaultSettings()
        {
            txtMipMapping.Text = "6";
            txtScreenWidth.Text = "1920";
            txtScreenHeight.Text = "1080";
            txtBackgroundWidth.Text = "4096";
            txtBackgroundHeight.Text = "4096";
            cmbBumpMapping.SelectedIndex = 0;
            cmbGamepad.SelectedIndex = 0;
            cmbFonts.SelectedIndex = 0;
            txtMenuWidth.Text = "0";
            txtMenuHeight.Text = "0";
            cmbWindowMode.SelectedIndex = 1;
            cmbTextureCompression.SelectedIndex = 0;
        }

        private void LoadIniSettings(string filePath)
        {
            // A missing file is not treated as an error here, and the window shows the defaults.
            if (!File.Exists(filePath)) return;

            var lines = File.ReadAllLines(filePath);

            // Only "1" selects index 1 for the bump-mapping and gamepad boxes, and any other value
            // selects 0. The other three combo keys are parsed as the item index itself, and a
            // value that is not an integer makes int.Parse throw out of the constructor.
            foreach (var line in lines)
            {
                // A key matches only as key, space, equals sign at the very start of a line, so
                // "0001=1920" or an indented line is ignored. Split('=')[1] takes the text between
                // the first and second '=', so "0001 = 2560" gives "2560".
                if (line.StartsWith("0000 ="))
                    txtMipMapping.Text = line.Split('=')[1].Trim();
                else if (line.StartsWith("0001 ="))
                    txtScreenWidth.Text = line.Split('=')[1].Trim();
                else if (line.StartsWith("0002 ="))
                    txtScreenHeight.Text = line.Split('=')[1].Trim();
                else if (line.StartsWith("0003 ="))
                    txtBackgroundWidth.Text = line.Split('=')[1].Trim();
                else if (line.StartsWith("0004 ="))
                    txtBackgroundHeight.Text = line.Split('=')[1].Trim();
                else if (line.StartsWith("0017 ="))
                    cmbBumpMapping.SelectedIndex = (line.Split('=')[1].Trim() == "1") ? 1 : 0;
                else if (line.StartsWith("padmode000 ="))
                    cmbGamepad.SelectedIndex = (line.Split('=')[1].Trim() == "1") ? 1 : 0;
                else if (line.StartsWith("0036 ="))
                    cmbFonts.SelectedIndex = int.Parse(line.Split('=')[1].Trim());
                else if (line.StartsWith("0037 ="))
                    txtMenuWidth.Text = line.Split('=')[1].Trim();
                else if (line.StartsWith("0038 ="))
                    txtMenuHeight.Text = line.Split('=')[1].Trim();
                else if (line.StartsWith("0034 ="))
                    cmbWindowMode.SelectedIndex = int.Parse(line.Split('=')[1].Trim());
                else if (line.StartsWith("0018 ="))
                    cmbTextureCompression.SelectedIndex = int.Parse(line.Split('=')[1].Trim());
            }
        }

        /// <summary>
        /// The confirmation appears only when UpdateIniFile reports success. A failure shows its
        /// own error box instead.
        /// </summary>
        private void SaveSettings(object sender, RoutedEventArgs e)
        {
            if (UpdateIniFile(dalamundIniPath))
                MessageBox.Show("Settings Saved!");
        }

        /// <summary>
        /// Only keys already present in the file are rewritten, and a missing key is never added.
        /// Text box contents are written as typed, without checks. Returns false when the file could
        /// not be read or written.
        /// </summary>
        private bool UpdateIniFile(string filePath)
        {
            try
            {
                var lines = File.ReadAllLines(filePath);
                for (int i = 0; i < lines.Length; i++)
                {
                    // The same exact-prefix rule as in LoadIniSettings applies. The gamepad key is
                    // written as "1" only for index 1 and "0" otherwise. The other combo keys are
                    // written as their selected index, and text boxes are written as typed.
                    if (lines[i].StartsWith("0000 ="))
                        lines[i] = "0000 = " + txtMipMapping.Text;
                    else if (lines[i].StartsWith("0001 ="))
                        lines[i] = "0001 = " + txtScreenWidth.Text;
                    else if (lines[i].StartsWith("0002 ="))
                        lines[i] = "0002 = " + txtScreenHeight.Text;
                    else if (lines[i].StartsWith("0003 ="))
                        lines[i] = "0003 = " + txtBackgroundWidth.Text;
                    else if (lines[i].StartsWith("0004 ="))
                        lines[i] = "0004 = " + txtBackgroundHeight.Text;
                    else if (lines[i].StartsWith("0017 ="))
                        lines[i] = "0017 = " + cmbBumpMapping.SelectedIndex.ToString();
                    else if (lines[i].StartsWith("padmode000 ="))
                        lines[i] = "padmode000 = " + (cmbGamepad.SelectedIndex == 1 ? "1" : "0");
                    else if (lines[i].StartsWith("0036 ="))
                        lines[i] = "0036 = " + cmbFonts.SelectedIndex.ToString();
                    else if (lines[i].StartsWith("0037 ="))
                        lines[i] = "0037 = " + txtMenuWidth.Text;
                    else if (lines[i].StartsWith("0038 ="))
                        lines[i] = "0038 = " + txtMenuHeight.Text;
                    else if (lines[i].StartsWith("0034 ="))
                        lines[i] = "0034 = " + cmbWindowMode.SelectedIndex.ToString();
                    else if (lines[i].StartsWith("0018 ="))
                        lines[i] = "0018 = " + cmbTextureCompression.SelectedIndex.ToString();
                }
                // The whole file is rewritten from the edited array, so lines without a recognised
                // key come back unchanged.
                File.WriteAllLines(filePath, lines);
                return true;
            }
            catch (Exception ex)
            {
                // A missing file also ends up here, because ReadAllLines throws when the path does
                // not exist, and no file is created.
                MessageBox.Show("Failed to save settings to " + filePath + ": " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private void ResetToDefault(object sender, RoutedEventArgs e)
        {
            // Only the controls return to their defaults. dalamund.ini keeps its values until
            // SaveSettings runs.
            LoadDefaultSettings();
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
