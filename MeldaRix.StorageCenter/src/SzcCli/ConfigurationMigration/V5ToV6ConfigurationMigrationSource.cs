/*
 * Registers a configuration source that hands the building ConfigurationManager and the logger to
 * a V5ToV6ConfigurationMigrationProvider.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;

namespace MeldaRix.StorageCenter.SzcCli.ConfigurationMigration
{
  public class V5ToV6ConfigurationMigrationSource : IConfigurationSource
  {
    private readonly ILogger _logger;

    public V5ToV6ConfigurationMigrationSource(ILogger logger)
    {
      _logger = logger;
    }

    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
      // Any other builder type, or null, throws ApplicationException, so this source works only
      // when added through a ConfigurationManager.
      return new V5ToV6ConfigurationMigrationProvider((builder as ConfigurationManager) ?? throw new ApplicationException("Migration configuration source requires ConfigurationManager instance."), _logger);
    }
  }
}
