/*
 * Wraps the school endpoints: the classrooms, students and joysticks of a school, assigning a
 * joystick, removing assignments, and finding who holds a serial. Every call goes through
 * ApiYanit.OkuAsync, so an error status becomes a failed ResultDto. The list-returning helpers
 * then turn failures into HttpRequestException through ApiYanit.ListeVeyaHata.
 */
using System.Net.Http.Json;
using Elravik.Data.Entities;
using Elravik.Shared.Dtos;

namespace Elravik.App.Services.Api;

public class SchoolApi : ISchoolApi
{
    private readonly HttpClient _http;
    public SchoolApi(HttpClient http) => _http = http;

    public Task<ResultDto<List<Classroom>>> GetClassroomsAsync(int schoolId, CancellationToken ct = default)
        => ApiYanit.OkuAsync<ResultDto<List<Classroom>>>(_http.GetAsync($"schools/{schoolId}/classrooms", ct), ct);

    public Task<ResultDto<List<Student>>> GetStudentsAsync(int schoolId, CancellationToken ct = default)
        => ApiYanit.OkuAsync<ResultDto<List<Student>>>(_http.GetAsync($"schools/{schoolId}/students", ct), ct);

    public Task<ResultDto<List<Joystick>>> GetJoysticksAsync(int schoolId, CancellationToken ct = default)
        => ApiYanit.OkuAsync<ResultDto<List<Joystick>>>(_http.GetAsync($"schools/{schoolId}/joysticks", ct), ct);

    public Task<ResultDto> AssignJoystickAsync(int studentId, string serialNumber, CancellationToken ct = default)
        => ApiYanit.OkuAsync<ResultDto>(
            _http.PostAsJsonAsync("joysticks/assign", new { studentId, serialNumber }, JsonDefaults.Options, ct), ct);

    /// <summary>Sunucudaki seri ne olursa olsun bu öğrencinin atamasını kaldırır.</summary>
    public async Task<ResultDto> UnassignJoystickAsync(int schoolId, int studentId, CancellationToken ct = default)
    {
        var r = await Kaldir(schoolId, new Dictionary<int, string?> { [studentId] = null }, ct);
        // Success alone is not enough; the returned id list must also contain the student. For
        // example, if the server succeeds with [] or with null ReturnData, Contains yields false
        // or null rather than true, so the result becomes "Öğrenci bulunamadı". A failed r is
        // returned unchanged with the server's message.
        return r.Success && r.ReturnData?.Contains(studentId) != true
            ? new ResultDto { Success = false, ErrorMessage = "Öğrenci bulunamadı" }
            : r;
    }

    /// <summary>
    /// Atamayı yalnızca sunucuda hâlâ beklenen seri duruyorsa kaldırır; sunucuda artık atamasız olan
    /// öğrenci id'lerini döner. Sunucu reddederse mesajıyla HttpRequestException fırlatır.
    /// </summary>
    public async Task<IReadOnlyList<int>> UnassignJoysticksAsync(int schoolId, IReadOnlyDictionary<int, string> beklenenSeriler, CancellationToken ct = default)
    {
        // An empty map sends no request and reports that no students were unassigned.
        if (beklenenSeriler.Count == 0) return Array.Empty<int>();
        // The values are widened to string? only so that they fit Kaldir's shared dictionary type.
        var r = await Kaldir(schoolId, beklenenSeriler.ToDictionary(k => k.Key, k => (string?)k.Value), ct);
        return ApiYanit.ListeVeyaHata(r);
    }

    /// <summary>
    /// The body is an object with one property, beklenen. Its integer keys are written as JSON
    /// strings, e.g. { "beklenen": { "12": "A1" } }.
    /// </summary>
    private Task<ResultDto<List<int>>> Kaldir(int schoolId, Dictionary<int, string?> beklenen, CancellationToken ct)
        => ApiYanit.OkuAsync<ResultDto<List<int>>>(
            _http.PostAsJsonAsync($"schools/{schoolId}/joysticks/unassign", new { beklenen }, JsonDefaults.Options, ct), ct);

    /// <summary>Sunucu reddederse mesajıyla HttpRequestException fırlatır.</summary>
    public async Task<IReadOnlyList<JoystickOwner>> FindJoystickOwnersAsync(int schoolId, string serialNumber, CancellationToken ct = default)
        => ApiYanit.ListeVeyaHata(await ApiYanit.OkuAsync<ResultDto<List<JoystickOwner>>>(
            _http.GetAsync($"schools/{schoolId}/joysticks/owners?serialNumber={Uri.EscapeDataString(serialNumber)}", ct), ct));
}
