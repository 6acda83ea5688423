/*
 * Simple display model for one classroom, combining its name and student count into one label.
 */
namespace Elravik.App.ViewModels;

public class ClassroomItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int StudentCount { get; set; }

    public string DisplayText => $"{Name} ({StudentCount} öğrenci)";
}
