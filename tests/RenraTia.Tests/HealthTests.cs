/*
 * Job 5: the health probe in its plain form and in its DbContext form on SQLite.
 */
using System.Text.Json;

namespace RenraTia.Tests;

/// <summary>
/// Two tests call /health and read its status and JSON body. The shared host maps the plain form.
/// Hosts given a "Default" connection string map the DbContext form, which should answer 200 naming
/// the context when SQLite opens and 503 "unhealthy" when it cannot.
/// </summary>
public class HealthTests
{
    private static async Task<(int Status, JsonElement Body)> HealthAsync(ExampleHost from)
    {
        var response = await from.SendAsync("/health");
        return ((int)response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    [Fact]
    public async Task Plain_form_is_always_healthy()
    {
        var (status, body) = await HealthAsync(ExampleHost.Shared);
        Assert.Equal(200, status);
        Assert.Equal("healthy", body.GetProperty("status").GetString());
    }

    [Fact]
    public async Task DbContext_form_answers_200_when_the_database_answers_and_503_when_it_does_not()
    {
        // GetTempFileName creates an empty file, which SQLite can open as a database; the file is
        // removed at the end.
        var file = Path.GetTempFileName();
        using (var reachable = new ExampleHost(("ConnectionStrings:Default", $"Data Source={file}")))
        {
            var (status, body) = await HealthAsync(reachable);
            Assert.Equal(200, status);
            Assert.Equal("ExampleDbContext", body.GetProperty("db").GetString());
        }

        // The directory does not exist, so SQLite cannot create the file and the probe must fail.
        using (var unreachable = new ExampleHost(("ConnectionStrings:Default", "Data Source=/nonexistent/renratia.db")))
        {
            var (status, body) = await HealthAsync(unreachable);
            Assert.Equal(503, status);
            Assert.Equal("unhealthy", body.GetProperty("status").GetString());
            Assert.Contains("ExampleDbContext", body.GetProperty("detail").GetString());
        }

        File.Delete(file);
    }
}
