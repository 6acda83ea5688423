/*
 * Carries a success flag and optional error text; the generic subclass adds a typed payload.
 */
namespace Elravik.Shared.Dtos;

/// <summary>Sunucunun her cevabını saran zarf.</summary>
public class ResultDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ResultDto<T> : ResultDto
{
    public T? ReturnData { get; set; }
}
