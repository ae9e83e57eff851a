/*
 * Defines the "recovery" subcommand and its options for account, zone, sign-in, passphrase,
 * storage location and several cloud storage backends. Each option is exposed as a get-only
 * property, so the handler can read parsed values by option object. The handler is constructed
 * with this descriptor as the command's action once every option has been added.
 */
using System;
using System.CommandLine;
using System.CommandLine.Parsing;
using System.CommandLine.Invocation;

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration;

public class ConfigurationRecoveryCommandDescriptor : Command
{
	/// <summary>
	/// The properties are assigned once in the constructor and never replaced, so the handler's
	/// references stay valid for the command's lifetime.
	/// </summary>
	public Option<string> PsExecPath { get; }
	public Option<string> AccountUrl { get; }
	public Option<string> ZoneId { get; }
	public Option<string> MeldaRixUserName { get; }
	public Option<string> MeldaRixPassword { get; }
	public Option<string> StorageZoneLocation { get; }
	public Option<string> Passphrase { get; }
	public Option<string> StorageUserName { get; }
	public Option<string> StoragePassword { get; }
	public Option<string> AzureAccountName { get; }
	public Option<string> AzureSecretKey { get; }
	public Option<string> AzureContainerName { get; }
	public Option<string> S3AccessKey { get; }
	public Option<string> S3SecretKey { get; }
	public Option<string> S3ContainerName { get; }
	public Option<string> S3EndpointAddress { get; }
	public Option<bool> S3ForcePathStyle { get; }
	public Option<string> StorageCenterId { get; }


	public ConfigurationRecoveryCommandDescriptor() : base("recovery", "Recovers a primary storage zones controller without a backup file")
	{
		// The default factory runs at parse time, so the default is the working directory at
		// invocation, not at construction.
		PsExecPath = new Option<string>("--ps-exec-location")
		{
			Description = "PsExec location if differs from current directory.",
			DefaultValueFactory = parseResult => Environment.CurrentDirectory,
		};
		// None of the options is marked required, so parsing succeeds without them; string values
		// come back null when omitted.
		AccountUrl = new Option<string>("--account-url")
		{
			Description = "Account's URL.",			
		};
		ZoneId = new Option<string>("--zone-id")
		{
			Description = "Zone ID (right-click your zone from MeldaRix account Admin -> Storage Zones and copy the zone id from the link address. eg zae4fb8c-8520-478f-8f87-aa589a8fd181)",
		};
		MeldaRixUserName = new Option<string>("--sf-user")
		{
			Description = "MeldaRix User Name"
		};
		MeldaRixPassword = new Option<string>("--sf-password")
		{
			Description = "MeldaRix Password"
		};
		StorageZoneLocation = new Option<string>("--storage-zone-location")
		{
			Description = "Storage location (only needed if your zone has StorageZone for MeldaRix Data enabled)"
		};
		// The passphrase is a plain string option with no masking or prompt.
		Passphrase = new Option<string>("--passphrase")
		{
			Description = "Config Passphrase"
		};
		StorageUserName = new Option<string>("--storage-user")
		{
			Description = "Username to access storage location (only needed if your zone has StorageZone for MeldaRix Data enabled and your storage location requires authentication)"
		};
		StoragePassword = new Option<string>("--storage-password")
		{
			Description = "Password to access storage location (only needed if your zone has StorageZone for MeldaRix Data enabled and your storage location requires authentication)"
		};
		AzureAccountName = new Option<string>("--azure-account")
		{
			Description = "Azure account name (only needed if your zone data is stored in a Windows Azure storage container)"
		};
		AzureSecretKey = new Option<string>("--azure-secret-key")
		{
			Description = "Azure secret key (only needed if your zone data is stored in a Windows Azure storage container)"
		};
		AzureContainerName = new Option<string>("--azure-container")
		{
			Description = "Azure container name (only needed if your zone data is stored in a Windows Azure storage container)"
		};
		S3AccessKey = new Option<string>("--s3-access-key")
		{
			Description = "S3 access key ID (only needed if your zone data is stored in a Amazon S3 storage container)"
		};
		S3SecretKey = new Option<string>("--s3-secret-key")
		{
			Description = "S3 secret key (only needed if your zone data is stored in a Amazon S3 storage container)"
		};
		S3ContainerName = new Option<string>("--s3-container")
		{
			Description = "S3 container/bucket name (only needed if your zone data is stored in a Amazon S3 storage container)"
		};
		S3EndpointAddress = new Option<string>("--s3-endpoint")
		{
			Description = "S3-compatible storage endpoint address (only needed if your zone data is stored in a S3-compatible storage container)"
		};
		// As a bool option it reads false when absent, and the flag alone sets it to true.
		S3ForcePathStyle = new Option<bool>("--s3-force-path-style")
		{
			Description = "Indicates whether S3-compatible storage should use path style for container addresses (only needed if your zone data is stored in a S3-compatible storage container)"
		};
		StorageCenterId = new Option<string>("--storage-center-id")
		{
			Description = "StorageCenter ID (right-click your StorageCenter from Admin -> Storage Zones -> Your Zone -> Your StorageCenter and copy the id from the link address. e.g. scd344cf-8043-4ce2-974b-8f9cd83e2978)"
		};

		// Options appear in help in the order they are added here.
		Add(PsExecPath);
		Add(AccountUrl);
		Add(ZoneId);
		Add(MeldaRixUserName);
		Add(MeldaRixPassword);
		Add(StorageZoneLocation);
		Add(Passphrase);
		Add(StorageUserName);
		Add(StoragePassword);
		Add(AzureAccountName);
		Add(AzureSecretKey);
		Add(AzureContainerName);
		Add(S3AccessKey);
		Add(S3SecretKey);
		Add(S3ContainerName);
		Add(S3EndpointAddress);
		Add(S3ForcePathStyle);
		Add(StorageCenterId);

		// Set last so the handler receives a descriptor whose options are all created and
		// registered.
		this.Action = new ConfigurationRecoveryCommandHandler(this);
	}
}
