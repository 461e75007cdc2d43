// Stand-in for the maker's PoeShared library (not served by any registry): keeps every settings
// object in one JSON file, <AppDataDirectory>\config.json, read at construction and on Reload,
// written whole on each Save. A file that fails to load is handed to the strategy, whose config
// takes its place; without one, or when it declines, the error stands. Type names are stored with each object and read back through the
// metadata replacement service.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace PoeShared.Modularity;

public sealed class ConfigProviderFromFile : IConfigProvider
{
    private readonly object gate = new();
    private readonly string configFilePath;
    private readonly JsonSerializerSettings serializerSettings;
    private readonly IConfigProviderStrategy strategy;
    private Dictionary<string, IPoeEyeConfig> configs = new();

    public ConfigProviderFromFile(IAppArguments appArguments, IPoeConfigMetadataReplacementService metadataReplacementService, IConfigProviderStrategy strategy = null)
    {
        this.strategy = strategy;
        configFilePath = Path.Combine(appArguments.AppDataDirectory, "config.json");
        serializerSettings = CreateSerializerSettings(metadataReplacementService);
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
            PoeEyeCombinedConfig combined;
            try
            {
                combined = File.Exists(configFilePath)
                    ? JsonConvert.DeserializeObject<PoeEyeCombinedConfig>(File.ReadAllText(configFilePath), serializerSettings)
                    : null;
            }
            catch (JsonException) when (strategy != null && strategy.TryHandleConfigLoadException(new FileInfo(configFilePath), out combined))
            {
            }
            configs = (combined?.Items ?? new List<IPoeEyeConfig>()).Where(x => x != null).ToDictionary(x => x.GetType().FullName);
        }
    }

    public void Save(IPoeEyeConfig config)
    {
        lock (gate)
        {
            configs[config.GetType().FullName] = config;
            Directory.CreateDirectory(Path.GetDirectoryName(configFilePath));
            var combined = new PoeEyeCombinedConfig { Items = configs.Values.ToList() };
            File.WriteAllText(configFilePath, JsonConvert.SerializeObject(combined, serializerSettings));
            strategy?.HandleConfigSave(new FileInfo(configFilePath));
        }
    }

    public override string ToString()
    {
        return $"{nameof(ConfigProviderFromFile)}({configFilePath})";
    }

    internal static JsonSerializerSettings CreateSerializerSettings(IPoeConfigMetadataReplacementService metadataReplacementService)
    {
        return new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = metadataReplacementService,
            Formatting = Formatting.Indented
        };
    }

    /// <summary>The content of the settings file: every stored settings object.</summary>
    public sealed class PoeEyeCombinedConfig
    {
        public List<IPoeEyeConfig> Items { get; set; } = new();
    }
}
