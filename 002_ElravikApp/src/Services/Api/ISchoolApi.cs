namespace Elravik.App.Services.Api;

using Elravik.Shared.Dtos;
using Elravik.Data.Entities;

/// <summary>School endpoint'leri — sınıf, öğrenci ve cihaz.</summary>
public interface ISchoolApi
{
    /// <summary>Okulun sınıflarını getirir.</summary>
    Task<ResultDto<List<Classroom>>> GetClassroomsAsync(int schoolId, CancellationToken ct = default);

    /// <summary>Okulun öğrencilerini getirir.</summary>
    Task<ResultDto<List<Student>>> GetStudentsAsync(int schoolId, CancellationToken ct = default);

    /// <summary>Okulun joystick'lerini getirir.</summary>
    Task<ResultDto<List<Joystick>>> GetJoysticksAsync(int schoolId, CancellationToken ct = default);

    /// <summary>Seri numaralı cihazı öğrenciye atar.</summary>
    Task<ResultDto> AssignJoystickAsync(int studentId, string serialNumber, CancellationToken ct = default);

    /// <summary>Öğrencinin joystick atamasını kaldırır.</summary>
    Task<ResultDto> UnassignJoystickAsync(int schoolId, int studentId, CancellationToken ct = default);

    /// <summary>
    /// Birden çok öğrencinin joystick atamasını toplu olarak kaldırır.
    /// </summary>
    Task<IReadOnlyList<int>> UnassignJoysticksAsync(int schoolId, IReadOnlyDictionary<int, string> beklenenSeriler, CancellationToken ct = default);

    /// <summary>Bir seri numarasının bu okuldaki sahiplerini bulur.</summary>
    Task<IReadOnlyList<JoystickOwner>> FindJoystickOwnersAsync(int schoolId, string serialNumber, CancellationToken ct = default);
}
