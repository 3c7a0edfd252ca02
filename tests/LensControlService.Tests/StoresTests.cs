/*
 * Checks the file-backed stores against a fresh temporary folder, which Dispose deletes.
 * ProgramDataDatabase keeps one plain-text file per key under the service folder.
 * JsonObjectDatabase serialises objects and moves unreadable files aside. EnvironmentProvider
 * takes the lens environment from the stored key, and JsonConfigValidator parses config files
 * leniently.
 */
using LensControlService.Database;
using LensControlService.Interfaces.Configuration;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace LensControlService.Tests;

public sealed class StoresTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("lcs-stores").FullName;
    private readonly IOptions<ConstantsOptions> constants;

    public StoresTests()
    {
        constants = Options.Create(new ConstantsOptions
        {
            ProgramDataPath = folder,
            ServiceProgramDataPath = Path.Combine(folder, "service"),
        });
    }

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The default Name shows when a store hands back a new instance instead of saved data.
    /// </summary>
    public class Settings
    {
        public string Name { get; set; } = "default";
    }

    [Fact]
    public async Task ProgramDataDatabaseKeepsOneFilePerKey()
    {
        var database = new ProgramDataDatabase(NullLogger<ProgramDataDatabase>.Instance, constants, new FileSystem());

        database.Save("LensEnvironment", "Staging");
        await database.SaveAsync("Other", "value");
        database.Save("Mode", DayOfWeek.Friday);

        // The value is stored as raw text in a file named after the key, inside
        // ServiceProgramDataPath rather than ProgramDataPath.
        Assert.Equal("Staging", File.ReadAllText(Path.Combine(folder, "service", "LensEnvironment")));
        Assert.Equal("value", await database.ReadAsync("Other"));
        // Read<T> turns the stored text back into the enum value.
        Assert.Equal(DayOfWeek.Friday, database.Read<DayOfWeek>("Mode"));

        database.Delete("Other");
        // Reading a deleted key gives an empty string rather than an error.
        Assert.Equal(string.Empty, database.Read("Other"));
    }

    [Fact]
    public async Task JsonObjectDatabaseRoundTripsAndMovesACorruptFileAside()
    {
        var database = new JsonObjectDatabase(NullLogger<JsonObjectDatabase>.Instance, constants, new FileSystem());

        await database.SaveAsync(new Settings { Name = "saved" }, "Settings", CancellationToken.None, folder);
        Assert.Equal("saved", database.Read<Settings>("Settings", folder).Name);

        // Overwrites the saved file with broken JSON to force the recovery path.
        File.WriteAllText(Path.Combine(folder, "Settings"), "{ not json");
        var read = await database.ReadAsync<Settings>("Settings", CancellationToken.None, folder);

        // When parsing fails, the read returns a default Settings object. It also renames the file
        // to Settings.corrupted. followed by a suffix, so the key's own file is gone.
        Assert.Equal("default", read.Name);
        Assert.False(File.Exists(Path.Combine(folder, "Settings")));
        Assert.Single(Directory.GetFiles(folder, "Settings.corrupted.*"));
    }

    [Theory]
    [InlineData("Staging \t", "Development", "Staging")]
    [InlineData("", "Development", "Development")]
    [InlineData("", "", "Production")]
    public void EnvironmentProviderTakesTheLensEnvironmentFromTheStoreElseTheApplication(string stored, string hostEnvironment, string expectedLens)
    {
        var database = new ProgramDataDatabase(NullLogger<ProgramDataDatabase>.Instance, constants, new FileSystem());
        database.Save("LensEnvironment", stored);

        var provider = new EnvironmentProvider(NullLogger<EnvironmentProvider>.Instance,
            new HostingEnvironment { EnvironmentName = hostEnvironment }, database);

        Assert.Equal(expectedLens, provider.Lens);
        Assert.Equal(string.IsNullOrEmpty(hostEnvironment) ? "Production" : hostEnvironment, provider.Application);
    }

    [Fact]
    public void JsonConfigValidatorAcceptsTrailingCommasAndReportsBrokenFiles()
    {
        File.WriteAllText(Path.Combine(folder, "good.json"), "{ \"Service\": { \"DisplayName\": \"x\", }, }");
        File.WriteAllText(Path.Combine(folder, "bad.json"), "{ \"Service\": ");
        var errors = new List<string>();

        Assert.True(JsonConfigValidator.IsValid("good.json", folder, errors));
        // A missing file counts as invalid but adds no error. Only the unparseable file adds one,
        // and its message names the file.
        Assert.False(JsonConfigValidator.IsValid("missing.json", folder, errors));
        Assert.Empty(errors);
        Assert.False(JsonConfigValidator.IsValid("bad.json", folder, errors));
        Assert.Contains("bad.json", Assert.Single(errors));
    }
}
