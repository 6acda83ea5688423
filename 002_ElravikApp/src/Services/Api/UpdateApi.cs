/*
 * Runs the update check as one HTTP GET through the injected client and reads the JSON reply with
 * shared serializer options.
 */
using System.Net.Http.Json;
using Elravik.Shared.Dtos;

namespace Elravik.App.Services.Api;

public class UpdateApi : IUpdateApi
{
    private readonly HttpClient _http;
    public UpdateApi(HttpClient http) => _http = http;

    /// <summary>
    /// Escaping stops an ampersand or space in either value from breaking the query string.
    /// </summary>
    public Task<ResultDto<VersionControlDto>>
        CheckUpdateAsync(string moduleName, string version, CancellationToken ct = default)
        => _http.GetFromJsonAsync<ResultDto<VersionControlDto>>(
            $"CheckUpdate?moduleName={Uri.EscapeDataString(moduleName)}&version={Uri.EscapeDataString(version)}",
            JsonDefaults.Options, ct)!;
}
