// Stand-in for the maker's PoeShared library (not served by any registry): keeps each settings
// object in its own JSON file, <AppDataDirectory>\config\<type full name>.json, read at
// construction and on Reload; Save writes the one file of the config's type.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace PoeShared.Modularity;

public sealed class ConfigProviderFromMultipleFiles : IConfigProvider
{
    private readonly object gate = new();
    private readonly DirectoryInfo configDirectory;
    private readonly JsonSerializerSettings serializerSettings;
    private Dictionary<string, IPoeEyeConfig> configs = new();

    public ConfigProviderFromMultipleFiles(IAppArguments appArguments, IPoeConfigMetadataReplacementService metadataReplacementService)
    {
        configDirectory = new DirectoryInfo(Path.Combine(appArguments.AppDataDirectory, "config"));
        serializerSettings = ConfigProviderFromFile.CreateSerializerSettings(metadataReplacementService);
        Reload();
    }

    public IReadOnlyDictionary<string, IPoeEyeConfig> Configs
    {
        get
        {
            lock (gate)
            {
                return new Dictionary<string, IPoeEyeConfig>(configs);
            }
        }
    }

    public void Reload()
    {
        lock (gate)
        {
            configDirectory.Refresh();
            configs = (configDirectory.Exists ? configDirectory.GetFiles("*.json") : Enumerable.Empty<FileInfo>())
                .Select(x => JsonConvert.DeserializeObject<IPoeEyeConfig>(File.ReadAllText(x.FullName), serializerSettings))
                .Where(x => x != null)
                .ToDictionary(x => x.GetType().FullName);
        }
    }

    public void Save(IPoeEyeConfig config)
    {
        lock (gate)
        {
            var key = config.GetType().FullName;
            configs[key] = config;
            configDirectory.Create();
            File.WriteAllText(Path.Combine(configDirectory.FullName, key + ".json"), JsonConvert.SerializeObject(config, typeof(IPoeEyeConfig), serializerSettings));
        }
    }

    public override string ToString()
    {
        return $"{nameof(ConfigProviderFromMultipleFiles)}({configDirectory.FullName})";
    }
}
