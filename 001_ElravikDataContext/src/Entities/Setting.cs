/*
 * A settings row with a generated Id. TokenExpire and EndDate may be null, while CreateDate and
 * ProgressTime are required columns; if they are never set, they are written as DateTime.MinValue.
 */
namespace Elravik.Data.Entities;

/// <summary>Oturum açan öğretmenin tek satırlık yerel ayarı.</summary>
public class Setting
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int SchoolId { get; set; }
    public string? SchoolCode { get; set; }
    public string? SchoolName { get; set; }
    public string? UserName { get; set; }
    public string? UserSurname { get; set; }
    public string? Token { get; set; }
    public DateTime? TokenExpire { get; set; }
    public DateTime? EndDate { get; set; }
    public string? JoystickSerialNumber { get; set; }
    public bool IsSenkron { get; set; }
    public DateTime CreateDate { get; set; }
    public DateTime ProgressTime { get; set; }
}
