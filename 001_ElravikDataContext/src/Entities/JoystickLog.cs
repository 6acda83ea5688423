/*
 * A key-press row whose Id is generated on insert. PressDate is kept as TEXT in SQLite, and
 * BataryaDurumu and the two numbers are required integers.
 */
namespace Elravik.Data.Entities;

/// <summary>Alıcıdan gelen her tuş basışı.</summary>
public class JoystickLog
{
    public int Id { get; set; }
    public DateTime PressDate { get; set; }
    public string? SerialNumber { get; set; }
    public int AliciNo { get; set; }
    public int KumandaNo { get; set; }
    public string? BasilanTus { get; set; }
    public int BataryaDurumu { get; set; }
}
