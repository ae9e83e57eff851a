namespace MeldaRix.StorageCenter.Common.Configuration;

/// <summary>
/// Where the zone keeps its files.
/// </summary>
public enum StorageProviderType
{
    LocalStorage,
    Azure,
    S3,
}

public enum HttpProxyAuthType
{
    None,
    Basic,
    Ntlm,
}

public enum DirectLinkType
{
    None,
    Unc,
    File,
}
