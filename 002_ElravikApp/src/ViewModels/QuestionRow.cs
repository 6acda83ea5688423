/*
 * Holds one question's display values in an init-only row and derives two text columns from the
 * stored time and media flags.
 */
namespace Elravik.App.ViewModels;

public class QuestionRow
{
    public int Sira { get; init; }
    public int QuestionId { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Answer { get; init; } = string.Empty;
    public int TimeToAnswer { get; init; }
    public string Level { get; init; } = string.Empty;
    public bool HasImage { get; init; }
    public bool HasSound { get; init; }
    /// <summary>
    /// A zero or negative TimeToAnswer shows "-"; 30 gives "30 sn".
    /// </summary>
    public string SureText => TimeToAnswer > 0 ? $"{TimeToAnswer} sn" : "-";
    /// <summary>
    /// Neither flag set falls through to "-".
    /// </summary>
    public string MedyaText => (HasImage, HasSound) switch
    {
        (true, true) => "Görsel + Ses",
        (true, false) => "Görsel",
        (false, true) => "Ses",
        _ => "-"
    };
}
