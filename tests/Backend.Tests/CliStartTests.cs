/*
 * Checks top-level command-line behavior through CliRunner: the help output of each command group,
 * and config reset, which archives every JSON settings file into the zip named by --output and
 * then deletes them from Configs.
 */
using Xunit;
using System.IO.Compression;

namespace Backend.Tests;

public class CliStartTests
{
    [Fact]
    public void Help_lists_every_command_group_with_its_subcommands()
    {
        var root = CliRunner.NewRoot();

        var help = CliRunner.Run(root, "--help");
        var config = CliRunner.Run(root, "config", "--help");
        var dlp = CliRunner.Run(root, "dlp", "--help");
        var storage = CliRunner.Run(root, "storage", "--help");

        Assert.Equal(0, help.ExitCode);
        // Help is only searched for names, so wording and layout can change freely.
        foreach (var group in new[] { "config", "dlp", "storage" })
            Assert.Contains(group, help.Output);
        foreach (var command in new[] { "backup", "restore", "migrate", "reset", "recovery", "approve-discovery" })
            Assert.Contains(command, config.Output);
        Assert.Contains("enqueue", dlp.Output);
        Assert.Contains("diagnostic", storage.Output);
    }

    [Fact]
    public void Reset_zips_the_settings_and_deletes_them()
    {
        var root = CliRunner.NewRoot();
        var configs = Directory.CreateDirectory(Path.Combine(root, "Configs")).FullName;
        File.WriteAllText(Path.Combine(configs, "storagecenter-settings.json"), """{"StorageCenter":{"ZoneId":"zone1"}}""");
        File.WriteAllText(Path.Combine(configs, "sharepointconnector-settings.json"), "{}");
        var output = Path.Combine(root, "dump.zip");

        var (exitCode, _) = CliRunner.Run(root, "config", "reset", "--output", output);

        Assert.Equal(0, exitCode);
        // Reset leaves no JSON file in Configs.
        Assert.Empty(Directory.GetFiles(configs, "*.json"));
        using var zip = ZipFile.OpenRead(output);
        // Entries carry bare file names with no folder prefix; Order sorts them so the check does
        // not depend on the order the archive was written in.
        Assert.Equal(["sharepointconnector-settings.json", "storagecenter-settings.json"], zip.Entries.Select(e => e.FullName).Order());
        using var reader = new StreamReader(zip.GetEntry("storagecenter-settings.json")!.Open());
        Assert.Contains("zone1", reader.ReadToEnd());
    }
}
