/*
 * Deletes a fixed set of leftover folders and internal config files under the BepInEx config path
 * when Run is called. DeleteDirectory and DeleteFile each check for existence first, so a missing
 * path is simply skipped. Each deletion is wrapped on its own, so one failure is logged as a
 * warning and the rest still run.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace Artisan_Mastery
{
    public static class OldFilesCleanup
    {
        private const bool EnableLogs = false;

        public static void Run()
        {
            string configPath = Paths.ConfigPath;

            DeleteDirectory(Path.Combine(configPath, "SolvaVioTranslations"));
            DeleteDirectory(Path.Combine(configPath, "SolvaVio", "Translations", "Historical_Heritage"));
            DeleteDirectory(Path.Combine(configPath, "SolvaVio", "Translations", "Eternal_Legends"));

            DeleteFile(Path.Combine(configPath, "SolvaVio", "Internal", "Eternal_Legends_Internal.cfg"));
            DeleteFile(Path.Combine(configPath, "SolvaVio", "Internal", "Historical_Heritage_Internal.cfg"));
        }

        private static void DeleteDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Log("Old folder not found: " + path);
                    return;
                }

                // Recursive delete removes the folder together with all files and subfolders
                // inside it.
                Directory.Delete(path, true);

                Log("Deleted old folder: " + path);
            }
            catch (Exception e)
            {
                // A locked or read-only path lands here and is reported as a warning instead of
                // stopping the cleanup.
                Artisan_MasteryPlugin.Artisan_MasteryLogger.LogWarning($"[OldFilesCleanup] Failed to delete old folder: {path}\n{e}");
            }
        }

        private static void DeleteFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    Log("Old file not found: " + path);
                    return;
                }

                File.Delete(path);

                Log("Deleted old file: " + path);
            }
            catch (Exception e)
            {
                Artisan_MasteryPlugin.Artisan_MasteryLogger.LogWarning($"[OldFilesCleanup] Failed to delete old file: {path}\n{e}");
            }
        }

        private static void Log(string message)
        {
        }
    }
}
