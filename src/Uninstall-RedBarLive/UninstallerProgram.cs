/*
 * Removes a per-user install: it reads command-line flags, deletes the desktop shortcut, the Start
 * Menu folder, the current-user uninstall registry key and the top-level files of the given
 * install directory, then reports the result. Exit code 0 means no exception escaped these steps
 * and 1 means one did; a message box appears only when not silent.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace RedBarLive
{
    public class UninstallerProgram
    {
        [STAThread]
        public static int Main(string[] args)
        {
            bool isSilent = false;
            string installDir = "";
            
            // Arguments can come in any order, unknown ones are ignored, and a repeated
            // --install-dir keeps the last value.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--silent" || args[i] == "/S")
                {
                    isSilent = true;
                }
                if (args[i].StartsWith("--install-dir="))
                {
                    // Surrounding quotes are trimmed, so --install-dir="C:\App" yields C:\App.
                    installDir = args[i].Substring("--install-dir=".Length).Trim('"');
                }
            }

            try
            {
                // 1. Remove Desktop Shortcut
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string shortcutPath = Path.Combine(desktop, "RED BAR LIVE.lnk");
                if (File.Exists(shortcutPath))
                {
                    File.Delete(shortcutPath);
                }

                // 2. Remove Start Menu folder
                string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
                string programsFolder = Path.Combine(startMenu, "Programs", "RED BAR LIVE");
                if (Directory.Exists(programsFolder))
                {
                    Directory.Delete(programsFolder, true);
                }

                // 3. Remove Registry entries
                try
                {
                    // Passing false means a missing key raises no error, and the empty catch
                    // swallows other failures so file removal still runs.
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\RedBarLive", false);
                }
                catch { }

                if (!string.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
                {
                    // Only files directly in the folder are listed; subfolders and the folder
                    // itself are left in place.
                    string[] files = Directory.GetFiles(installDir);
                    foreach (string file in files)
                    {
                        // A per-file catch lets one locked or protected file fail without stopping
                        // the rest.
                        try
                        {
                            // Any file whose path ends with the uninstaller's executable name is
                            // kept.
                            if (!file.EndsWith("Uninstall-RedBarLive.exe", StringComparison.OrdinalIgnoreCase))
                            {
                                File.Delete(file);
                            }
                        }
                        catch { }
                    }
                }

                if (!isSilent)
                {
                    MessageBox.Show("RED BAR LIVE Desktop shortcuts and registry entries have been uninstalled.", "RED BAR LIVE Uninstaller", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return 0;
            }
            catch (Exception ex)
            {
                if (!isSilent)
                {
                    MessageBox.Show("Uninstall error: " + ex.Message);
                }
                // Failures from the shortcut or Start Menu deletions reach here, because those
                // steps have no catch of their own.
                return 1;
            }
        }
    }
}
