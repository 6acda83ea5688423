/*
 * A joystick record; StudentId is nullable, so a joystick may be unassigned.
 */
namespace Elravik.Data.Entities;

public class Joystick
{
    public int Id { get; set; }
    public int SchoolId { get; set; }
    public string? SerialNumber { get; set; }
    public int? StudentId { get; set; }
}
