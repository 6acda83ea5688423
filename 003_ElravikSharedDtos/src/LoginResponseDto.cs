/*
 * Login result data: a token and its expiry, user and school identity, the teacher's name, an
 * optional end date and a joystick serial. It has no behavior.
 */
namespace Elravik.Shared.Dtos;

public class LoginResponseDto
{
    public string? Token { get; set; }
    public DateTime TokenExpire { get; set; }
    public int UserId { get; set; }
    public int SchoolId { get; set; }
    public string? SchoolCode { get; set; }
    public string? SchoolName { get; set; }
    public string? Name { get; set; }
    public string? Surname { get; set; }
    /// <summary>Lisans bitiş tarihi.</summary>
    public DateTime? EndDate { get; set; }
    /// <summary>Öğretmenin kumandası.</summary>
    public string? JoystickSerialNumber { get; set; }
}
