/*
 * Declares the "migrate" command with no options of its own and makes a
 * ConfigurationMigrationCommandHandler its action, so all migration work happens in that handler
 * when the command is invoked.
 */
using System;
using System.CommandLine;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration
{
    public class ConfigurationMigrationCommandDescriptor : Command
    {
        public ConfigurationMigrationCommandDescriptor()
            : base("migrate", "Migrate configuration from previous version.")
        {
            // The same handler type also provides the discovery approval helper that the
            // approve-discovery command calls.
            this.Action = new ConfigurationMigrationCommandHandler();
        }
    }
}
