namespace Elravik.Data.Context;

/// <summary>
/// Şema doğrulaması başarısız.
/// </summary>
public class DatabaseSchemaException : Exception
{
    /// <summary>
    /// The message should name the failing table or column, since nothing else carries it.
    /// </summary>
    public DatabaseSchemaException(string message) : base(message) { }
}
