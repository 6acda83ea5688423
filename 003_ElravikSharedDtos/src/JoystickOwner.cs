/*
 * A student holding a joystick serial, with that student's classroom id and name; data only.
 */
namespace Elravik.Shared.Dtos;

/// <summary>Bir kumanda seri numarasının okuldaki sahibi.</summary>
public class JoystickOwner
{
    public int StudentId { get; set; }
    public string? NameSurname { get; set; }
    public int ClassroomId { get; set; }
    public string? ClassroomName { get; set; }
    public string? SerialNumber { get; set; }
}
