/*
 * Bundles the outcome of preparing the database with the applied migrations and schema notes, and
 * renders them as one line of text.
 */
namespace Elravik.Data.Context;

/// <summary>
/// Veritabanı hazırlık raporu — sonuç, uygulanan migration'lar ve şema notları.
/// </summary>
public readonly record struct DatabaseInitReport(
    DatabaseInitResult Result,
    IReadOnlyList<string> AppliedMigrations,
    IReadOnlyList<string> SchemaNotes)
{
    public override string ToString()
    {
        var parts = new List<string> { Result.ToString() };
        if (AppliedMigrations.Count > 0)
        {
            parts.Add("uygulanan: " + string.Join(", ", AppliedMigrations));
        }
        if (SchemaNotes.Count > 0)
        {
            parts.Add("şema düzeltmesi: " + string.Join(", ", SchemaNotes));
        }
        // With no migrations and no notes only the result is returned; otherwise the other parts
        // follow in parentheses, so one migration "A" gives "<result> (uygulanan: A)".
        return parts.Count == 1
            ? parts[0]
            : parts[0] + " (" + string.Join(" | ", parts.Skip(1)) + ")";
    }
}
