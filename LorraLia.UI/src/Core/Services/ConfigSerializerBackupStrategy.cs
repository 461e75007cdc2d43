/*
 * Recovers from a config file that failed to parse by offering, through message boxes, first the
 * newest readable backup and then a reset to defaults. TryHandleConfigLoadException looks for the
 * backup folder beside the broken file, and TryLoadFromBackup picks the most recent backup that
 * deserializes. Declining the backup, or having none, leads to a second prompt whose OK delegates
 * to the default-on-failure strategy. Saving needs no work here, so HandleConfigSave is empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using log4net;
using PoeShared;
using PoeShared.Modularity;

namespace LorraLia.UI.Core.Services
{
    internal sealed class ConfigSerializerBackupStrategy : IConfigProviderStrategy
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ConfigSerializerBackupStrategy));

        private readonly IClock clock;

        private readonly IConfigSerializer serializer;

        private readonly ConfigProviderBackupStrategy backupStrategy;
        private readonly UseDefaultIfFailureConfigProviderStrategy useDefaultIfFailureStrategy;

        public ConfigSerializerBackupStrategy(
            IClock clock,
            IConfigSerializer serializer,
            ConfigProviderBackupStrategy backupStrategy,
            UseDefaultIfFailureConfigProviderStrategy useDefaultIfFailureStrategy)
        {
            this.clock = clock;
            this.serializer = serializer;
            this.backupStrategy = backupStrategy;
            this.useDefaultIfFailureStrategy = useDefaultIfFailureStrategy;
        }

        public void HandleConfigSave(FileInfo destination)
        {
        }

        public bool TryHandleConfigLoadException(FileInfo destination, out ConfigProviderFromFile.PoeEyeCombinedConfig fallback)
        {
            Log.Debug($"Handling config loading exception, destination: {destination}");
            fallback = null;
            // The bare file name doubles as the search pattern, so only backups with exactly this
            // name are found, at any depth under the backup folder.
            var targetFileName = Path.GetFileName(destination.Name);
            var targetDir = destination.DirectoryName;
            var backupDirectoryName = backupStrategy.Properties?.BackupDirectoryName;
            // A missing backup settings object, an empty folder name or a file with no directory
            // ends the handling at once with false and no prompt.
            if (string.IsNullOrEmpty(targetDir) || string.IsNullOrEmpty(backupDirectoryName))
            {
                Log.Warn($"Failed to find backup directory, destination: {destination.FullName}");
                return false;
            }

            var backupDirectory = Path.Combine(targetDir, backupDirectoryName);
            var errorText = $"Failed to parse config file {destination.FullName}{Environment.NewLine}{Environment.NewLine}";
            if (Directory.Exists(backupDirectory))
            {
                var backupDirInfo = new DirectoryInfo(backupDirectory);
                if (TryLoadFromBackup(backupDirInfo, targetFileName, out var backup))
                {
                    Log.Debug($"Loaded backup config: {backup.Item1} (LastTimeUpdate: {backup.Item1.LastWriteTime})");
                    if (fallback == null)
                    {
                        const string messageBoxMessage = "{0}" +
                                                         "Last known config file seems to be significantly outdated." +
                                                         "{1}Last save: {2}{1}Minutes ago: {3}";
                        // Minutes ago is the fractional TotalMinutes value, e.g. a clock reading
                        // of 10:45 against a backup written at 10:15 gives 30. Yes is the default
                        // button.
                        var result = MessageBox.Show(string.Format(messageBoxMessage, errorText, Environment.NewLine, backup.Item1.LastWriteTime, (clock.Now - backup.Item1.LastWriteTime).TotalMinutes), @"Fatal error loading a config file",
                            MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.Yes, MessageBoxOptions.ServiceNotification);
                        // Only Yes returns the backup; No falls through to the reset prompt below.
                        if (result == MessageBoxResult.Yes)
                        {
                            Log.Info($"Detected confirmation to load a backup {backup.Item1}");
                            fallback = backup.Item2;
                            return true;
                        }
                    }

                    Log.Info($"Skipping backup loading from {backup.Item1}");
                }
                else
                {
                    Log.Warn($"Failed to find any backup file in {backupDirInfo}");
                }
            }

            if (fallback == null)
            {
                var result = MessageBox.Show($"{errorText}{Environment.NewLine}"
                                             + $"The config file will be reset to defaults if you click YES.{Environment.NewLine}Otherwise you have a chance to try to patch it manually.{Environment.NewLine}"
                                             + $"Do you want to reset config file to factory defaults?"
                    , @"Fatal error loading a config file"
                    , MessageBoxButton.OKCancel
                    , MessageBoxImage.Error
                    , MessageBoxResult.OK
                    , MessageBoxOptions.ServiceNotification);
                // On OK both the return value and the fallback come from the default-on-failure
                // strategy; Cancel leaves the broken file for manual editing and reports false.
                if (result == MessageBoxResult.OK)
                {
                    Log.Debug($"Resetting config to defaults");
                    return useDefaultIfFailureStrategy.TryHandleConfigLoadException(destination, out fallback);
                }
            }

            
            Log.Debug($"Reporting failure to handle config load exception");
            return false;
        }
        
        private bool TryLoadFromBackup(DirectoryInfo backupDir, string pattern, out (FileInfo, ConfigProviderFromFile.PoeEyeCombinedConfig) fallback)
        {
            // Every file with the target name in the backup tree is collected newest first, so the
            // first one that reads and deserializes wins; e.g. if the newest is corrupt, the next
            // older one is tried.
            var backupFiles = (from file in backupDir.EnumerateFiles(pattern, SearchOption.AllDirectories)
                    orderby file.LastWriteTime descending
                    select file)
                .ToArray();

            foreach (var file in backupFiles)
            {
                // Read and parse failures are logged and skipped; errors from enumerating the
                // folder happen above this block and are not caught here.
                try
                {
                    Log.Debug($"Loading backup config from {file.FullName}");
                    var rawText = File.ReadAllText(file.FullName);
                    var backupData = serializer.Deserialize<ConfigProviderFromFile.PoeEyeCombinedConfig>(rawText);

                    fallback = (file, backupData);
                    return true;
                }
                catch (Exception e)
                {
                    Log.Warn($"Failed to load existing config from {file} for fallback: {e.Message}");
                }
            }

            // No candidate, or none that parsed, yields false with an empty tuple.
            fallback = default;
            return false;
        }
    }
}
