/*
 * Recovers from a config file that failed to load by first offering the newest readable backup and
 * then a restart from default settings. Saves are passed straight to the backup strategy, whose
 * properties also name the backup folder that recovery searches under the config file's directory.
 * Backups are tried newest first by last write time, and the first one that deserializes is
 * offered. Each choice is put to the user in a message box, and a false result means no config was
 * produced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

using log4net;
using PoeShared;
using PoeShared.Modularity;
using static PoeShared.Modularity.ConfigProviderFromFile;

namespace LorraLia.UI.Core.Services
{
    internal sealed class ConfigLoadRecoveryStrategy : IConfigProviderStrategy
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ConfigLoadRecoveryStrategy));

        private readonly IClock clock;
        private readonly IConfigSerializer configSerializer;
        private readonly ConfigProviderBackupStrategy configProviderBackupStrategy;
        private readonly UseDefaultIfFailureConfigProviderStrategy useDefaultIfFailureConfigProviderStrategy;

        public ConfigLoadRecoveryStrategy(
            IClock clock,
            IConfigSerializer configSerializer,
            ConfigProviderBackupStrategy configProviderBackupStrategy,
            UseDefaultIfFailureConfigProviderStrategy useDefaultIfFailureConfigProviderStrategy)
        {
            this.clock = clock;
            this.configSerializer = configSerializer;
            this.configProviderBackupStrategy = configProviderBackupStrategy;
            this.useDefaultIfFailureConfigProviderStrategy = useDefaultIfFailureConfigProviderStrategy;
        }

        public void HandleConfigSave(FileInfo fileInfo)
        {
            configProviderBackupStrategy.HandleConfigSave(fileInfo);
        }

        public bool TryHandleConfigLoadException(FileInfo fileInfo, out PoeEyeCombinedConfig poeEyeConfig)
        {
            Log.Debug($"Handling load exception of file {fileInfo}");
            poeEyeConfig = null;

            // The bare file name also serves as the search pattern, so only backups with exactly
            // this name, in any subfolder, are considered.
            var fileName = Path.GetFileName(fileInfo.Name);
            var directory = fileInfo.DirectoryName;
            var backupDirectory = configProviderBackupStrategy.Properties?.BackupDirectoryName;
            // With no config directory, or with no backup folder name because the properties are
            // null or empty, there is nowhere to look, so recovery fails without asking the user.
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(backupDirectory))
            {
                Log.Warn($"Cannot handle load exception for {fileInfo.FullName}");
                return false;
            }
            // The backup folder name is relative to the config file's folder: a config in "cfg"
            // with backup folder "backup" is searched under "cfg/backup".
            var fullBackupPath = Path.Combine(directory, backupDirectory);

            var errorMessage = @"Could not load config file at" + fileInfo.FullName + $@" (Exception: {Environment.NewLine}" + "";

            if (Directory.Exists(fullBackupPath))
            {
                var backupDir = new DirectoryInfo(fullBackupPath);
                if (TryFindMostRecent(backupDir, fileName, out var lastBackup))
                {
                    Log.Debug($"Last backup file: {lastBackup.Item1}, modified @ {lastBackup.Item1.LastWriteTime}");
                    if (poeEyeConfig == null)
                    {
                        var message = errorMessage +
                                      Environment.NewLine +
                                      @"Found some recovery backups for this file that were last updated at" + Environment.NewLine + lastBackup.Item1.LastWriteTime + Environment.NewLine +
                                      $@"Backup was created {(clock.Now - lastBackup.Item1.LastWriteTime).TotalMinutes} minutes ago" +
                                      Environment.NewLine +
                                      @"Would you like to restore the config from the latest backup?";
                        // Only a Yes answer returns the deserialized backup, and it does so
                        // without involving the default strategy.
                        if (MessageBox.Show(message, "Can't load config", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes, MessageBoxOptions.DefaultDesktopOnly)
                            == MessageBoxResult.Yes)
                        {
                            Log.Info($"Loading config from {lastBackup.Item1}");
                            poeEyeConfig = lastBackup.Item2;
                            return true;
                        }
                    }
                    // Reached when the user declines the backup; control falls through to the
                    // default-settings prompt.
                    Log.Info($"User refused to load config by {lastBackup.Item1}");
                }
                else
                {
                    Log.Warn($"No suitable backups found in {backupDir}");
                }
            }

            // Reached when the backup folder is missing, when no backup could be deserialized, or
            // when the user declined the backup.
            if (poeEyeConfig == null)
            {
                var message = errorMessage +
                              Environment.NewLine + @"No suitable backups found" +
                              Environment.NewLine + @"Would you like to restart from default settings?" +
                              Environment.NewLine + @"Exception that occurred:";
                if (MessageBox.Show(message, "Can't load config", MessageBoxButton.OKCancel, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly)
                    == MessageBoxResult.OK)
                {
                    Log.Debug("Handling bad config with backup strategy");
                    // On OK the default strategy decides, and its result and config are returned
                    // unchanged.
                    return useDefaultIfFailureConfigProviderStrategy.TryHandleConfigLoadException(fileInfo, out poeEyeConfig);
                }
            }
            
            // Reached on Cancel: the result is false and the out config stays null.
            Log.Debug("Never load config, proceed with shutdown, but do not save");
            return false;
        }

        /// <summary>
        /// Enumerates files matching the pattern in all subfolders, newest first, and returns the
        /// first one that reads and deserializes. Files that throw are logged and skipped. If none
        /// succeed, the out value is default and the result is false.
        /// </summary>
        private bool TryFindMostRecent(DirectoryInfo backupDir, string pattern, out (FileInfo, PoeEyeCombinedConfig) lastBackupMatch)
        {
            var ordered = backupDir.EnumerateFiles(pattern, SearchOption.AllDirectories).OrderByDescending(x => x.LastWriteTime);
            foreach (var fileInfo in ordered)
            {
                try
                {
                    Log.Debug($"Trying to load file @ @{fileInfo.FullName}");
                    var content = File.ReadAllText(fileInfo.FullName);
                    var result = configSerializer.Deserialize<PoeEyeCombinedConfig>(content);
                    lastBackupMatch = (fileInfo, result);
                    return true;
                }
                catch (Exception e)
                {
                    Log.Warn($"Could not load config from {fileInfo}: {e.Message}");
                }
            }

            lastBackupMatch = default;
            return false;
        }
    }
}
