/*
 * A category record whose Id comes from the caller and is not generated.
 */
namespace Elravik.Data.Entities;

public class Category
{
    public int Id { get; set; }
    public int? ParentId { get; set; }
    public string? Name { get; set; }
    public int QuestionCount { get; set; }
}
