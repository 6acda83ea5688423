namespace Elravik.App.Converters;

// Öğrenci kartı: girdi kartın IsActive değeri (true = kumandası yakın zamanda görüldü).

/// <summary>Avatar dairesinin arka planı.</summary>
public class StudentAvatarBgConverter() : IkiDurumFircaConverter("#D1FAE5", "#E2E8F0");

/// <summary>Fotoğraf yokken gösterilen varsayılan avatar simgesinin rengi.</summary>
public class StudentIconColorConverter() : IkiDurumFircaConverter("#047857", "#94A3B8");

/// <summary>İsim bandı; üzerindeki yazı beyaz olduğu için iki durumda da koyu renk.</summary>
public class StudentBannerBgConverter() : IkiDurumFircaConverter("#10B981", "#64748B");
