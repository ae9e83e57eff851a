// Stand-in for the zone secret types of the maker's zone-authentication library.
namespace MeldaRix.Security.ZoneAuthentication
{
    public class ZoneSecret
    {
        public ZoneSecret(string zoneId, string secret, string previousSecret)
        {
            ZoneId = zoneId;
            Secret = secret;
            PreviousSecret = previousSecret;
        }

        public string ZoneId { get; }
        public string Secret { get; }
        public string PreviousSecret { get; }
    }

    /// <summary>Holds the secrets of the zone this server belongs to.</summary>
    public class ZoneSecretRepository
    {
        private readonly ZoneSecret _zoneSecret;

        public ZoneSecretRepository(string zoneId, string secret, string previousSecret)
        {
            _zoneSecret = new ZoneSecret(zoneId, secret, previousSecret);
        }

        public ZoneSecret Get(string zoneId)
        {
            return _zoneSecret.ZoneId == zoneId ? _zoneSecret : null;
        }
    }

    public class ZoneSecretFinder
    {
        private readonly ZoneSecretRepository _repository;

        public ZoneSecretFinder(ZoneSecretRepository repository)
        {
            _repository = repository;
        }

        public ZoneSecret Find(string zoneId)
        {
            return _repository.Get(zoneId);
        }
    }
}
