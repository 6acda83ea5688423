using Elravik.App.Services.Api;
using Elravik.Shared.Dtos;
using Xunit;

namespace Elravik.Tests;

/// <summary>AuthApi / SchoolApi / QuestionApi against the in-process stand-in server.</summary>
public class ApiClientTests
{
    private static async Task<HttpClient> GirisliIstemci(SunucuFixture s)
    {
        var login = await new AuthApi(new HttpClient { BaseAddress = new Uri(s.BaseUrl) })
            .LoginAsync(SunucuFixture.Telefon, SunucuFixture.Sifre, TestContext.Current.CancellationToken);
        var http = new HttpClient { BaseAddress = new Uri(s.BaseUrl) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", login.ReturnData!.Token);
        return http;
    }

    [Fact]
    public async Task Giris_dogru_sifre_token_ve_gecmis_lisans_doner_yanlis_sifre_sunucu_mesajini()
    {
        await using var s = await SunucuFixture.BaslatAsync();
        var auth = new AuthApi(new HttpClient { BaseAddress = new Uri(s.BaseUrl) });

        var yanlis = await auth.LoginAsync(SunucuFixture.Telefon, "yanlis", TestContext.Current.CancellationToken);
        Assert.False(yanlis.Success);
        Assert.Equal("Telefon numarası veya şifre hatalı.", yanlis.ErrorMessage);

        var dogru = await auth.LoginAsync("0555 111 22 33", SunucuFixture.Sifre, TestContext.Current.CancellationToken);
        Assert.True(dogru.Success);
        Assert.False(string.IsNullOrEmpty(dogru.ReturnData!.Token));
        Assert.True(dogru.ReturnData.TokenExpire > DateTime.Now);
        Assert.Equal(SunucuFixture.OkulId, dogru.ReturnData.SchoolId);
        Assert.True(dogru.ReturnData.EndDate < DateTime.Today);
    }

    [Fact]
    public async Task Gecersiz_ya_da_suresi_dolmus_token_401_ve_mesaj_alir()
    {
        await using var s = await SunucuFixture.BaslatAsync(o => o.TokenLifetime = TimeSpan.Zero);
        var sahte = new HttpClient { BaseAddress = new Uri(s.BaseUrl) };
        sahte.DefaultRequestHeaders.Authorization = new("Bearer", "bilinmeyen");
        var r1 = await new SchoolApi(sahte).GetClassroomsAsync(SunucuFixture.OkulId, TestContext.Current.CancellationToken);
        Assert.False(r1.Success);
        Assert.Equal("Oturum geçersiz.", r1.ErrorMessage);

        var dolmus = await GirisliIstemci(s);
        var yanit = await dolmus.GetAsync("categories", TestContext.Current.CancellationToken);
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, yanit.StatusCode);
    }

    [Fact]
    public async Task Kumanda_atama_sahip_bulma_ve_beklenen_seriyle_toplu_kaldirma()
    {
        await using var s = await SunucuFixture.BaslatAsync();
        var okul = new SchoolApi(await GirisliIstemci(s));
        var ct = TestContext.Current.CancellationToken;

        Assert.True((await okul.AssignJoystickAsync(1201, "EV000101", ct)).Success);
        Assert.False((await okul.AssignJoystickAsync(1201, "YOK-1", ct)).Success);
        var sahipler = await okul.FindJoystickOwnersAsync(SunucuFixture.OkulId, "EV000101", ct);
        Assert.Equal([1101, 1201], sahipler.Select(o => o.StudentId).Order());

        // 1102 still holds EV000102 on the server, not the expected EV000999: it stays assigned.
        var kalkan = await okul.UnassignJoysticksAsync(SunucuFixture.OkulId,
            new Dictionary<int, string> { [1101] = "EV000101", [1102] = "EV000999" }, ct);
        Assert.Equal([1101], kalkan);
        Assert.True((await okul.UnassignJoystickAsync(SunucuFixture.OkulId, 1102, ct)).Success);
        var ogrenciler = (await okul.GetStudentsAsync(SunucuFixture.OkulId, ct)).ReturnData!;
        Assert.Null(ogrenciler.Single(o => o.Id == 1101).JoystickSerialNumber);
        Assert.Null(ogrenciler.Single(o => o.Id == 1102).JoystickSerialNumber);
    }
}
