namespace Elravik.App.Services;

/// <summary>Alıcıdan gelen tek bir tuş basışı.</summary>
public class KumandaResponseData
{
    public int AliciNo { get; init; }
    public int KumandaNo { get; init; }
    /// <summary>Kumandanın seri numarası (Student.JoystickSerialNumber, AppSession.TeacherJoystickSerial).</summary>
    public string SeriNo { get; init; } = string.Empty;
    public string BasilanTus { get; init; } = string.Empty;
    /// <summary>Pil yüzdesi.</summary>
    public int BataryaDurumu { get; init; }
}
