using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.Common.Infrastructure;

/// <summary>
/// Base of every options and state section that a component keeps in its settings files.
/// </summary>
public abstract class ComponentOptionsBase
{
}

/// <summary>
/// One section of a settings file: the options type bound to it, its name and the file.
/// </summary>
public record ConfigurationStorageItem(Type Type, string SectionName, string FilePath);

/// <summary>
/// A part of the product with the settings files it owns.
/// </summary>
public class Component
{
    public Component(string name, IEnumerable<ConfigurationStorageItem> configurationStorage)
    {
        Name = name;
        ConfigurationStorage = configurationStorage.ToList();
    }

    public string Name { get; }

    public virtual IEnumerable<ConfigurationStorageItem> ConfigurationStorage { get; }
}

/// <summary>
/// A component made of other components; its storage is theirs.
/// </summary>
public class ProductComponent : Component
{
    public ProductComponent(string name, IEnumerable<Component> components)
        : base(name, [])
    {
        Components = components.ToList();
    }

    public IEnumerable<Component> Components { get; }

    public override IEnumerable<ConfigurationStorageItem> ConfigurationStorage => Components.SelectMany(x => x.ConfigurationStorage);
}

/// <summary>
/// The storage zone controller with its components, their sections and settings files under one
/// base folder.
/// </summary>
public class Product : ProductComponent
{
    public Product(string basePath)
        : base("StorageCenter", CreateComponents(basePath))
    {
        BasePath = basePath;
    }

    /// <summary>
    /// The current version, kept in <see cref="CommonAppFolders.ConfigsFolder"/>.
    /// </summary>
    public static Product V6 => new(CommonAppFolders.ConfigsFolder);

    public string BasePath { get; }

    private static IEnumerable<Component> CreateComponents(string basePath)
    {
        Component Create(string name, string file, params Type[] types) =>
            new(name, types.Select(t => new ConfigurationStorageItem(t, t.Name.Replace("Options", ""), Path.Combine(basePath, file))));

        return
        [
            Create("StorageCenter", "storagecenter-settings.json",
                typeof(StorageCenterOptions), typeof(ConfigurationServiceOptions), typeof(WopiServerOptions)),
            Create("NetworkShareConnector", "networkshareconnector-settings.json",
                typeof(NetworkShareConnectorOptions), typeof(CicoServiceOptions)),
            Create("SharePointConnector", "sharepointconnector-settings.json",
                typeof(SharePointConnectorOptions)),
            Create("StorageCenterService", "storagecenterservice-settings.json",
                typeof(CloudStorageUploaderServiceOptions), typeof(CloudStorageUploaderTaskOptions),
                typeof(AntivirusFileScanTaskOptions), typeof(DlpFileScanTaskOptions), typeof(FileCopyTaskOptions),
                typeof(FileDeleteServiceOptions), typeof(FileDeleteQueueProducerTaskOptions),
                typeof(FileDeleteQueueProcessorTaskOptions), typeof(DiskSpaceThresholdCleanupTaskOptions),
                typeof(FileRecoveryTaskOptions)),
            Create("State", "storagecenter-state.json",
                typeof(CicoServiceState), typeof(FileDeleteQueueProducerTaskState)),
        ];
    }
}
