// Stand-in for the school server (not the real one): serves the routes AuthApi, SchoolApi and
// QuestionApi call, from seed.json, plus media files and the update manifest/package.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Elravik.Shared.Dtos;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace ElravikServer;

/// <summary>Sunucu seçenekleri: komut satırından (<see cref="Oku"/>) ya da testlerden.</summary>
public class SunucuSecenekleri
{
    public int Port { get; set; } = 5080;
    /// <summary>Manifestte sunulan sürüm.</summary>
    public string UpdateVersion { get; set; } = "1.0.0";
    /// <summary>true: manifest zip'in gerçek SHA-256'sı yerine yanlış bir değer verir.</summary>
    public bool WrongSha { get; set; }
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(8);
    public bool Sessiz { get; set; }

    public static SunucuSecenekleri Oku(string[] args)
    {
        var s = new SunucuSecenekleri();
        for (int i = 0; i + 1 < args.Length; i++)
        {
            var v = args[i + 1];
            switch (args[i])
            {
                case "--port": s.Port = int.Parse(v); break;
                case "--update-version": s.UpdateVersion = v; break;
                case "--update-sha": s.WrongSha = v == "wrong"; break;
                case "--token-minutes": s.TokenLifetime = TimeSpan.FromMinutes(double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)); break;
            }
        }
        return s;
    }
}

public static class ElravikSunucu
{
    /// <summary>Sunucuyu 127.0.0.1 üzerinde başlatır (port 0 = boş port); dinlenen adresi "http://127.0.0.1:N/" döner.</summary>
    public static async Task<(WebApplication App, string Address)> BaslatAsync(SunucuSecenekleri secenek)
    {
        var kok = AppContext.BaseDirectory;
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = kok });
        if (secenek.Sessiz)
        {
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
        }
        builder.WebHost.UseUrls($"http://127.0.0.1:{secenek.Port}");
        var durum = new SunucuDurumu(Seed.Yukle(Path.Combine(kok, "seed.json")), secenek, kok);
        builder.Services.AddSingleton(durum);

        var app = builder.Build();
        app.MapGet("/media/{name}", (string name) => durum.Medya(name));
        app.MapGet("/updates/manifest.json", (HttpRequest r) => durum.Manifest(r));
        app.MapGet("/updates/{name}", (string name, HttpResponse r) => durum.Paket(name, r));
        Rotalar(app.MapGroup(""), durum);

        await app.StartAsync();
        var adres = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, adres.TrimEnd('/') + "/");
    }

    private static void Rotalar(RouteGroupBuilder g, SunucuDurumu d)
    {
        g.MapPost("auth/login", (GirisIstegi? istek) => d.Giris(istek));

        var y = g.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            var hata = d.TokenDenetle(ctx.HttpContext);
            return hata ?? await next(ctx);
        });
        y.MapGet("schools/{schoolId:int}/classrooms", (int schoolId, HttpContext c) => d.Siniflar(c, schoolId));
        y.MapGet("schools/{schoolId:int}/students", (int schoolId, HttpContext c) => d.Ogrenciler(c, schoolId));
        y.MapGet("schools/{schoolId:int}/joysticks", (int schoolId, HttpContext c) => d.Kumandalar(c, schoolId));
        y.MapGet("schools/{schoolId:int}/joysticks/owners", (int schoolId, string? serialNumber, HttpContext c) => d.Sahipler(c, schoolId, serialNumber));
        y.MapPost("joysticks/assign", (AtamaIstegi istek, HttpContext c) => d.Ata(c, istek));
        y.MapPost("schools/{schoolId:int}/joysticks/unassign", (int schoolId, TopluKaldirmaIstegi istek, HttpContext c) => d.Kaldir(c, schoolId, istek.Beklenen));
        y.MapGet("categories", (HttpContext c) => d.Kategoriler(c));
        y.MapGet("categories/{categoryId:int}/tests", (int categoryId, HttpContext c) => d.Testler(c, categoryId));
        y.MapPost("answers", (List<QuestionAnswerToServerDto> cevaplar, HttpContext c) => d.CevapKaydet(c, cevaplar));
        y.MapGet("schools/{schoolId:int}/solved-answers", (int schoolId, HttpContext c) => d.CozulenCevaplar(c, schoolId));
        y.MapGet("quizzes/{quizId:guid}/rates", (Guid quizId, HttpContext c) => d.Oranlar(c, quizId));
        y.MapGet("quizzes/{quizId:guid}/questions", (Guid quizId, HttpContext c) => d.QuizDetay(c, quizId));
    }
}

public record GirisIstegi(string? PhoneNumber, string? Password);
public record AtamaIstegi(int StudentId, string? SerialNumber);
/// <summary>Öğrenci id → sunucuda hâlâ durması beklenen seri no; tek öğrenci için de kullanılır (seri null = koşulsuz).</summary>
public record TopluKaldirmaIstegi(Dictionary<int, string?> Beklenen);

/// <summary>Sunucunun bellekteki durumu: seed, tokenlar, kumanda atamaları, gelen cevaplar.</summary>
public class SunucuDurumu
{
    private readonly Seed _seed;
    private readonly SunucuSecenekleri _secenek;
    private readonly string _kok;
    private readonly ConcurrentDictionary<string, (SeedTeacher Ogretmen, DateTime Bitis)> _tokenlar = new();
    private readonly object _kilit = new();
    /// <summary>Öğrenci id → kumanda seri no.</summary>
    private readonly Dictionary<int, string> _atamalar = new();
    /// <summary>(QuizId, StudentId, QuestionId) → cevap; aynı cevap yeniden gelirse üzerine yazılır.</summary>
    private readonly Dictionary<(Guid, int, int), SolvedAnswerRow> _cevaplar = new();
    private readonly byte[] _paket;

    public SunucuDurumu(Seed seed, SunucuSecenekleri secenek, string kok)
    {
        _seed = seed;
        _secenek = secenek;
        _kok = kok;
        foreach (var j in seed.Joysticks.Where(j => j.StudentId is not null))
        {
            _atamalar[j.StudentId!.Value] = j.SerialNumber;
        }
        _paket = PaketOlustur(Path.Combine(kok, "update"), secenek.UpdateVersion);
    }

    private static IResult Hata(int status, string mesaj) => Results.Json(new ResultDto { Success = false, ErrorMessage = mesaj }, statusCode: status);
    private static IResult Tamam<T>(T veri) => Results.Json(new ResultDto<T> { Success = true, ReturnData = veri });

    // ---------- Giriş ve token ----------

    public IResult Giris(GirisIstegi? istek)
    {
        if (string.IsNullOrWhiteSpace(istek?.PhoneNumber) || string.IsNullOrEmpty(istek.Password))
        {
            return Hata(400, "Telefon numarası ve şifre gerekli.");
        }
        var giris = Rakamlar(istek.PhoneNumber);
        var ogretmen = _seed.Teachers.FirstOrDefault(t =>
            (giris.Length > 0 && Rakamlar(t.Phone) == giris) ||
            string.Equals(istek.PhoneNumber.Trim(), _seed.School.Code, StringComparison.OrdinalIgnoreCase));
        if (ogretmen is null || ogretmen.Password != istek.Password)
        {
            return Hata(401, "Telefon numarası veya şifre hatalı.");
        }

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var bitis = DateTime.Now.Add(_secenek.TokenLifetime);
        _tokenlar[token] = (ogretmen, bitis);
        // Licence authority: the licence end date answered is always in the past.
        var lisans = _seed.School.LicenceEndDate is { } l && l < DateTime.Today ? l : DateTime.Today.AddDays(-1);
        return Tamam(new LoginResponseDto
        {
            Token = token,
            TokenExpire = bitis,
            UserId = ogretmen.Id,
            SchoolId = _seed.School.Id,
            SchoolCode = _seed.School.Code,
            SchoolName = _seed.School.Name,
            Name = ogretmen.Name,
            Surname = ogretmen.Surname,
            EndDate = lisans,
            JoystickSerialNumber = ogretmen.JoystickSerialNumber
        });
    }

    private static string Rakamlar(string s) => new(s.Where(char.IsAsciiDigit).ToArray());

    /// <summary>null: token geçerli; değilse 401 cevabı.</summary>
    public IResult? TokenDenetle(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return Hata(401, "Oturum bilgisi yok.");
        }
        var token = h["Bearer ".Length..].Trim();
        if (!_tokenlar.TryGetValue(token, out var t))
        {
            return Hata(401, "Oturum geçersiz.");
        }
        if (t.Bitis <= DateTime.Now)
        {
            _tokenlar.TryRemove(token, out _);
            return Hata(401, "Oturum süresi doldu.");
        }
        return null;
    }

    private bool OkulDegil(int schoolId) => schoolId != _seed.School.Id;

    // ---------- Okul ----------

    public IResult Siniflar(HttpContext c, int schoolId) => OkulDegil(schoolId)
        ? Hata(403, "Bu okula erişim yok.")
        : Tamam(_seed.Classrooms.Select(s => new { s.Id, SchoolId = schoolId, s.Name }).ToList());

    public IResult Ogrenciler(HttpContext c, int schoolId)
    {
        if (OkulDegil(schoolId)) return Hata(403, "Bu okula erişim yok.");
        lock (_kilit)
        {
            return Tamam(_seed.Students.Select(o => new
            {
                o.Id,
                o.ClassroomId,
                SchoolId = schoolId,
                o.NameSurname,
                ImageUrl = Mutlak(c, o.ImageUrl),
                SoundUrl = Mutlak(c, o.SoundUrl),
                JoystickSerialNumber = _atamalar.GetValueOrDefault(o.Id)
            }).ToList());
        }
    }

    public IResult Kumandalar(HttpContext c, int schoolId)
    {
        if (OkulDegil(schoolId)) return Hata(403, "Bu okula erişim yok.");
        lock (_kilit)
        {
            return Tamam(_seed.Joysticks.Select(j => new
            {
                j.Id,
                SchoolId = schoolId,
                j.SerialNumber,
                StudentId = _atamalar.Where(a => SeriEsit(a.Value, j.SerialNumber)).Select(a => (int?)a.Key).Min()
            }).ToList());
        }
    }

    private static bool SeriEsit(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    public IResult Sahipler(HttpContext c, int schoolId, string? serial)
    {
        if (OkulDegil(schoolId)) return Hata(403, "Bu okula erişim yok.");
        lock (_kilit)
        {
            return Tamam(_atamalar.Where(a => SeriEsit(a.Value, serial))
                .Select(a => _seed.Students.First(o => o.Id == a.Key))
                .Select(o => new JoystickOwner
                {
                    StudentId = o.Id,
                    NameSurname = o.NameSurname,
                    ClassroomId = o.ClassroomId,
                    ClassroomName = _seed.Classrooms.FirstOrDefault(s => s.Id == o.ClassroomId)?.Name,
                    SerialNumber = _atamalar[o.Id]
                }).ToList());
        }
    }

    public IResult Ata(HttpContext c, AtamaIstegi istek)
    {
        if (_seed.Students.All(o => o.Id != istek.StudentId)) return Hata(404, "Öğrenci bulunamadı.");
        var kumanda = _seed.Joysticks.FirstOrDefault(j => SeriEsit(j.SerialNumber, istek.SerialNumber));
        if (kumanda is null) return Hata(404, $"'{istek.SerialNumber}' seri numaralı kumanda okulda kayıtlı değil.");
        lock (_kilit)
        {
            _atamalar[istek.StudentId] = kumanda.SerialNumber;
        }
        return Results.Json(new ResultDto { Success = true });
    }

    /// <summary>Beklenen seri sunucudakiyle aynıysa (ya da beklenen null ise) atamayı kaldırır; atamasız kalan öğrenci id'lerini döner.</summary>
    public IResult Kaldir(HttpContext c, int schoolId, Dictionary<int, string?>? beklenen)
    {
        if (OkulDegil(schoolId)) return Hata(403, "Bu okula erişim yok.");
        var kalkan = new List<int>();
        lock (_kilit)
        {
            foreach (var (ogrenciId, seri) in beklenen ?? new())
            {
                if (_seed.Students.All(o => o.Id != ogrenciId)) continue;
                if (_atamalar.TryGetValue(ogrenciId, out var mevcut) && seri is not null && !SeriEsit(mevcut, seri)) continue;
                _atamalar.Remove(ogrenciId);
                kalkan.Add(ogrenciId);
            }
        }
        return Tamam(kalkan);
    }

    // ---------- Soru / test ----------

    public IResult Kategoriler(HttpContext c) => Tamam(_seed.Categories.Select(k => new
    {
        k.Id,
        k.ParentId,
        k.Name,
        QuestionCount = _seed.Tests.Where(t => t.CategoryIds.Contains(k.Id)).Sum(t => t.Questions.Count)
    }).ToList());

    public IResult Testler(HttpContext c, int categoryId)
    {
        if (_seed.Categories.All(k => k.Id != categoryId)) return Hata(404, "Kategori bulunamadı.");
        return Tamam(_seed.Tests.Where(t => t.CategoryIds.Contains(categoryId)).Select(t => new TestsDto
        {
            Id = t.Id,
            TestName = t.TestName,
            Name = t.TestName,
            CategoryIds = t.CategoryIds,
            CategoryNames = t.CategoryIds.Select(id => _seed.Categories.FirstOrDefault(k => k.Id == id)?.Name ?? "").ToList(),
            Level = t.Level,
            GradeLevel = t.GradeLevel,
            QuestionCount = t.Questions.Count,
            VideoUrl = Mutlak(c, t.VideoUrl),
            Questions = t.Questions.Select(q => new QuestionDto
            {
                Id = q.Id,
                TestId = t.Id,
                QuestionTitle = q.QuestionTitle,
                Answer = q.Answer,
                TimeToAnswer = q.TimeToAnswer,
                Level = q.Level ?? t.Level,
                ImageUrl = Mutlak(c, q.ImageUrl),
                SoundUrl = Mutlak(c, q.SoundUrl)
            }).ToList()
        }).ToList());
    }

    public IResult CevapKaydet(HttpContext c, List<QuestionAnswerToServerDto>? cevaplar)
    {
        if (cevaplar is null || cevaplar.Count == 0) return Hata(400, "Gönderilecek cevap yok.");
        foreach (var a in cevaplar)
        {
            var ogrenci = _seed.Students.FirstOrDefault(o => o.Id == a.StudentId);
            if (ogrenci is null) return Hata(400, $"Bilinmeyen öğrenci: {a.StudentId}");
            if (_seed.Classrooms.All(s => s.Id != a.ClassroomId)) return Hata(400, $"Bilinmeyen sınıf: {a.ClassroomId}");
            if (Soru(a.TestId, a.QuestionId) is null) return Hata(400, $"Bilinmeyen soru: {a.TestId}/{a.QuestionId}");
        }
        var simdi = DateTime.Now;
        lock (_kilit)
        {
            foreach (var a in cevaplar)
            {
                _cevaplar[(a.QuizId, a.StudentId, a.QuestionId)] = new SolvedAnswerRow
                {
                    QuizId = a.QuizId,
                    TestId = a.TestId,
                    ClassroomId = a.ClassroomId,
                    StudentId = a.StudentId,
                    QuestionId = a.QuestionId,
                    Answer = a.Answer,
                    // The correct answer is the server's own, not the one posted.
                    CorrectAnswer = Soru(a.TestId, a.QuestionId)!.Answer,
                    QuestionAnswerTimeSecond = a.QuestionAnswerTimeSecond,
                    SaveDate = simdi,
                    LocalAnswerTime = a.LocalAnswerTime
                };
            }
        }
        return Results.Json(new ResultDto { Success = true });
    }

    private SeedQuestion? Soru(int testId, int questionId) =>
        _seed.Tests.FirstOrDefault(t => t.Id == testId)?.Questions.FirstOrDefault(q => q.Id == questionId);

    private static bool Dogru(SolvedAnswerRow r) =>
        !string.IsNullOrEmpty(r.Answer) && string.Equals(r.Answer, r.CorrectAnswer, StringComparison.OrdinalIgnoreCase);

    public IResult CozulenCevaplar(HttpContext c, int schoolId)
    {
        if (OkulDegil(schoolId)) return Hata(403, "Bu okula erişim yok.");
        lock (_kilit)
        {
            return Tamam(_cevaplar.Values.OrderBy(r => r.SaveDate).ThenBy(r => r.QuestionId).ToList());
        }
    }

    private List<SolvedAnswerRow> QuizSatirlari(Guid quizId)
    {
        lock (_kilit)
        {
            return _cevaplar.Values.Where(r => r.QuizId == quizId).ToList();
        }
    }

    public IResult Oranlar(HttpContext c, Guid quizId)
    {
        var satirlar = QuizSatirlari(quizId);
        if (satirlar.Count == 0) return Hata(404, "Çözülmüş test bulunamadı.");
        var ilk = satirlar[0];
        var test = _seed.Tests.First(t => t.Id == ilk.TestId);
        return Tamam(new SolvedTestWithRates
        {
            QuizId = quizId,
            TestId = test.Id,
            TestName = test.TestName!,
            ClassroomId = ilk.ClassroomId,
            ClassroomName = _seed.Classrooms.FirstOrDefault(s => s.Id == ilk.ClassroomId)?.Name!,
            SolvedDate = satirlar.Max(r => r.SaveDate),
            QuestionNumber = test.Questions.Count,
            CorrectAnswerNumber = satirlar.Count(Dogru),
            WrongAnswerNumber = satirlar.Count(r => !string.IsNullOrEmpty(r.Answer) && !Dogru(r))
        });
    }

    public IResult QuizDetay(HttpContext c, Guid quizId)
    {
        var satirlar = QuizSatirlari(quizId);
        if (satirlar.Count == 0) return Hata(404, "Çözülmüş test bulunamadı.");
        return Tamam(satirlar.Select(r =>
        {
            var test = _seed.Tests.First(t => t.Id == r.TestId);
            var sinif = _seed.Classrooms.FirstOrDefault(s => s.Id == r.ClassroomId)?.Name;
            return new QuizDetailQuestion
            {
                QuestionId = r.QuestionId,
                QuestionTitle = Soru(r.TestId, r.QuestionId)?.QuestionTitle,
                StudentId = r.StudentId,
                StudentName = _seed.Students.FirstOrDefault(o => o.Id == r.StudentId)?.NameSurname,
                IsCorrect = Dogru(r),
                Answer = r.Answer,
                CorrectAnswer = r.CorrectAnswer,
                QuestionAnswerTimeSecond = r.QuestionAnswerTimeSecond,
                TestName = test.TestName,
                ClassroomName = sinif,
                ClassName = sinif
            };
        }).OrderBy(d => d.QuestionId).ThenBy(d => d.StudentName).ToList());
    }

    // ---------- Medya ----------

    /// <summary>Seed'deki göreli medya yolunu isteğin adresine göre mutlak URL yapar (programın "media" istemcisinin BaseAddress'i yok).</summary>
    private static string? Mutlak(HttpContext c, string? yol) => string.IsNullOrWhiteSpace(yol) || Uri.IsWellFormedUriString(yol, UriKind.Absolute)
        ? yol
        : $"{c.Request.Scheme}://{c.Request.Host}/{yol.TrimStart('/')}";

    public IResult Medya(string name)
    {
        var yol = Path.Combine(_kok, "media", Path.GetFileName(name));
        if (Path.GetFileName(name) != name || !File.Exists(yol)) return Results.NotFound();
        var tur = Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".wav" => "audio/wav",
            ".mp4" => "video/mp4",
            _ => "application/octet-stream"
        };
        return Results.File(yol, tur);
    }

    // ---------- Güncelleme ----------

    /// <summary>The program's UpdaterSettings:ModuleName.</summary>
    private const string Modul = "elravik";

    private string PaketAdi => $"{Modul}-{_secenek.UpdateVersion}.zip";

    /// <summary>update/ klasöründeki dosyalar + sunulan sürümü taşıyan version.txt.</summary>
    private static byte[] PaketOlustur(string klasor, string surum)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            if (Directory.Exists(klasor))
            {
                foreach (var dosya in Directory.GetFiles(klasor, "*", SearchOption.AllDirectories).Order())
                {
                    var ad = Path.GetRelativePath(klasor, dosya).Replace('\\', '/');
                    if (ad != "version.txt") zip.CreateEntryFromFile(dosya, ad);
                }
            }
            using var w = new StreamWriter(zip.CreateEntry("version.txt").Open());
            w.Write(surum);
        }
        return ms.ToArray();
    }

    public IResult Manifest(HttpRequest r)
    {
        var sha = _secenek.WrongSha
            ? new string('0', 64)
            : Convert.ToHexString(SHA256.HashData(_paket));
        var giris = new { Version = _secenek.UpdateVersion, Url = $"{r.Scheme}://{r.Host}/updates/{PaketAdi}", Sha256 = sha };
        return Results.Json(new
        {
            Apps = new Dictionary<string, Dictionary<string, object>>
            {
                [Modul] = new() { ["pardus"] = giris, ["windows"] = giris, ["macos"] = giris }
            }
        });
    }

    public async Task Paket(string name, HttpResponse r)
    {
        if (name != PaketAdi)
        {
            r.StatusCode = 404;
            return;
        }
        r.ContentType = "application/zip";
        r.ContentLength = _paket.Length;
        await r.Body.WriteAsync(_paket);
    }
}

// ---------- Seed ----------

public class Seed
{
    public SeedSchool School { get; set; } = new();
    public List<SeedTeacher> Teachers { get; set; } = new();
    public List<SeedClassroom> Classrooms { get; set; } = new();
    public List<SeedStudent> Students { get; set; } = new();
    public List<SeedJoystick> Joysticks { get; set; } = new();
    public List<SeedCategory> Categories { get; set; } = new();
    public List<SeedTest> Tests { get; set; } = new();

    public static Seed Yukle(string yol) =>
        JsonSerializer.Deserialize<Seed>(File.ReadAllText(yol), new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException($"Seed okunamadı: {yol}");
}

public class SeedSchool { public int Id { get; set; } public string? Code { get; set; } public string? Name { get; set; } public DateTime? LicenceEndDate { get; set; } }
public class SeedTeacher { public int Id { get; set; } public string Phone { get; set; } = ""; public string Password { get; set; } = ""; public string? Name { get; set; } public string? Surname { get; set; } public string? JoystickSerialNumber { get; set; } }
public class SeedClassroom { public int Id { get; set; } public string? Name { get; set; } }
public class SeedStudent { public int Id { get; set; } public int ClassroomId { get; set; } public string? NameSurname { get; set; } public string? ImageUrl { get; set; } public string? SoundUrl { get; set; } }
public class SeedJoystick { public int Id { get; set; } public string SerialNumber { get; set; } = ""; public int? StudentId { get; set; } }
public class SeedCategory { public int Id { get; set; } public int? ParentId { get; set; } public string? Name { get; set; } }
public class SeedTest { public int Id { get; set; } public string? TestName { get; set; } public List<int> CategoryIds { get; set; } = new(); public string? Level { get; set; } public string? GradeLevel { get; set; } public string? VideoUrl { get; set; } public List<SeedQuestion> Questions { get; set; } = new(); }
public class SeedQuestion { public int Id { get; set; } public string? QuestionTitle { get; set; } public string? Answer { get; set; } public int TimeToAnswer { get; set; } public string? Level { get; set; } public string? ImageUrl { get; set; } public string? SoundUrl { get; set; } }
