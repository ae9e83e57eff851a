/*
 * Holds the client id and secret that Program.Initialize binds from appsettings.json.
 */
namespace MeldaRix.StorageCenter.SzcCli
{
    public class SzcCliSettings
    {
        public SfClient SfClient { get; set; }
    }

    public class SfClient
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }
}
