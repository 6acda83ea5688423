/*
 * A student whose Id is taken from the caller. Because JoystickSerialNumber, JoystickAssignedDate
 * and AbsentDate are nullable, a student can exist with no joystick and no absence.
 */
namespace Elravik.Data.Entities;

/// <summary>Sunucudan gelen öğrenci; AbsentDate ve JoystickAssignedDate yalnızca yereldir.</summary>
public class Student
{
    public int Id { get; set; }
    public int ClassroomId { get; set; }
    public int SchoolId { get; set; }
    public string? NameSurname { get; set; }
    public string? ImageUrl { get; set; }
    public string? SoundUrl { get; set; }
    public string? JoystickSerialNumber { get; set; }
    public DateTime? JoystickAssignedDate { get; set; }
    public DateTime? AbsentDate { get; set; }
}
