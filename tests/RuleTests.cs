// The rules the jobs rest on: token validity, MICR line, amount in words, reply parsing and
// failure paths, and the font resolver's substitution.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using PdfSharp.Fonts;
using TalnoRex;

public class RuleTests
{
    [Theory]
    [InlineData("3f9a0c1d2e", true)]
    [InlineData("NOT_REGISTERED", false)]
    [InlineData("ALLUPPER", false)]
    [InlineData("abc_def", false)]
    [InlineData("", false)]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", false)]
    public void TokenValidity(string token, bool valid)
    {
        // IsTokenValid is private, so it is called by reflection; underscores, capitals and the
        // empty string fail, and the all-lowercase last case can only fail on its length.
        Assert.Equal(valid, Stub.CallPrivate(typeof(AppService), "IsTokenValid", token));
    }

    [Fact]
    public void MicrLine_MapsSymbolsAndPrefixesTheNumber()
    {
        var check = new CheckInfo { CheckNumber = 1234, MICRline = "T123T O456O" };
        // The number is padded to six digits between c symbols; T becomes A and O becomes C.
        Assert.Equal("c001234c A123A C456C", Stub.CallPrivate(typeof(CheckPrinter), "parseMicr", check));
        check.MICRline = "a1";
        Assert.Equal("c001234c b1c", Stub.CallPrivate(typeof(CheckPrinter), "parseMicr", check));
    }

    [Fact]
    public void AmountInWords()
    {
        var words = (string)Stub.CallPrivate(typeof(CheckPrinter), "writtenAmount", 1234.56m)!;
        // 1234.56 becomes words plus 56/100, padded with dashes to exactly 200 characters.
        Assert.StartsWith("One Thousand Two Hundred Thirty-four and 56/100 ---", words);
        Assert.Equal(200, words.Length);
        // Zero groups are skipped, so 1000005 names no thousands; zero itself comes back
        // lowercase.
        Assert.Equal("One Million Five", Stub.CallPrivate(typeof(CheckPrinter), "NumberToWords", 1000005));
        Assert.Equal("zero", Stub.CallPrivate(typeof(CheckPrinter), "NumberToWords", 0));
    }

    [Fact]
    public async Task ReplyParsing_ReadsWorkstationAndCheckFields()
    {
        Stub.Start();
        var ws = (await AuthService.GetWorkStation(Stub.Uuid))!;
        Assert.Equal((101, true, "Sample County", true, false), (ws.county_number, ws.check_printer_enabled, ws.county_name, ws.ATWS, ws.CBR));
        var check = (await AuthService.GetCheck(Stub.Uuid, 1001))!;
        Assert.Equal((1234.56m, "John Doe", true, 0), (check.PaymentAmount, check.Payee, check.PrintMICRline, check.MICRoffsetUpDown));
        // An unknown check or workstation must give null, not a default object.
        Assert.Null(await AuthService.GetCheck(Stub.Uuid, 9999));
        Assert.Null(await AuthService.PreUpdate("unknown-workstation"));

        var culture = CultureInfo.CurrentCulture;
        var version = AppService.GetAppVersion();
        // de-DE writes decimals with a comma, so these show the version is read the same under any
        // culture; finally restores the culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(version, AppService.GetAppVersion());
            Assert.Equal(1.0f, (await AuthService.GetWorkStation(Stub.Uuid))!.version);
            Assert.Equal(1.0f, (await AuthService.PreUpdate(Stub.Uuid))!.Version);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task FailurePath_OnEmptyOrErrorReply()
    {
        Stub.Start();
        Assert.Null(await AuthService.ListChecks("unknown-workstation"));
        Assert.Equal("NOT_REGISTERED", await AuthService.GetToken("unknown-workstation"));
        // With the service stopped each call must fail soft: null, false or empty, no exception.
        Stub.Stop();
        Assert.Null(await AuthService.GetWorkStation(Stub.Uuid));
        Assert.Null(await AuthService.ListChecks(Stub.Uuid));
        Assert.False(await AuthService.GetLock(Stub.Uuid, 1001));
        Assert.Equal("", await AuthService.CheckPrinted(Stub.Uuid, 1001));

        // A server that takes the connection and never answers: the client's timeout is a failure too.
        using var silent = new TcpListener(IPAddress.Loopback, Stub.Port);
        // Binds the port the service URL names, so the client connects and then waits.
        silent.Start();
        // The private static _client is swapped for one with a 300 ms timeout so this fails fast,
        // and restored in finally.
        var client = typeof(AuthService).GetField("_client", BindingFlags.NonPublic | BindingFlags.Static)!;
        var original = client.GetValue(null);
        client.SetValue(null, new HttpClient { Timeout = TimeSpan.FromMilliseconds(300) });
        try { Assert.Equal("", await AuthService.GetToken(Stub.Uuid)); }
        finally { client.SetValue(null, original); }
    }

    [Fact]
    public void FontResolver_SubstitutesAnInstalledFaceAndSimulatesStyle()
    {
        var info = EZFontResolver.Get.ResolveTypeface("MICR", true, true)!;
        Assert.NotEmpty(EZFontResolver.Get.GetFont(info.FaceName)!);
        // EZFontResolver sets a simulation flag only when that style was asked for, so a regular
        // request needs neither.
        var regular = EZFontResolver.Get.ResolveTypeface("MICR", false, false)!;
        Assert.False(regular.MustSimulateBold || regular.MustSimulateItalic);
    }
}
