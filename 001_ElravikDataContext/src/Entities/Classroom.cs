/*
 * A classroom tied to a school by SchoolId, with a caller-assigned Id.
 */
namespace Elravik.Data.Entities;

public class Classroom
{
    public int Id { get; set; }
    public int SchoolId { get; set; }
    public string? Name { get; set; }
}
