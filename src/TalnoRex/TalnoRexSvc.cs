/*
 * A static service sends form-encoded POSTs to one endpoint (CASHBOOK_SERVICE_URL, else the fixed
 * default), each naming an "action" and, in
 * every case but the spec report, the workstation UUID. It turns the replies into workstation
 * settings, a check list, a full check layout, version data, or plain text and "OK" results. Every
 * request goes through the private Post helper, which yields an empty string on failure, so
 * callers see failure either as an unparseable reply or as a failed "OK" match. A watcher class
 * calls ListChecks on a PeriodicTimer loop and raises events around each poll. RefreshNow replaces
 * that loop so a poll runs at once.
 */
using System.Text;
using System.Xml;
using talnorex;

namespace TalnoRex;

public static class AuthService
{
    /// <summary>
    /// One client instance is created by the static constructor and reused by every Post call and
    /// by DownloadFile.
    /// </summary>
    private static HttpClient _client;
    private static readonly string service_uri;

    /// <summary>
    /// Runs once, before the first member of the class is used, so the URI and client exist before
    /// any request.
    /// </summary>
    static AuthService()
    {
        service_uri = Environment.GetEnvironmentVariable("CASHBOOK_SERVICE_URL") ?? "https://auth.example/atwsAuthService.php";
        Log.Debug($"Auth service: {service_uri}");
        _client = new HttpClient();
    }

    /// <summary>
    /// Returns the response body only for a success status code. A non-success status or any
    /// exception other than the caller's cancellation gives an empty string. Only ListChecks passes
    /// a real token here; all other callers use the default.
    /// </summary>
    static async Task<string> Post(Dictionary<string, string> data, CancellationToken ct = default)
    {
        var encodedContent = new FormUrlEncodedContent(data);

        try
        {
            var response = await _client.PostAsync(service_uri, encodedContent, ct);

            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync();
            }

            // An empty string makes LoadXml throw in the parsing callers and fails the "OK"
            // comparisons in the others, so every caller's failure path starts here.
            return "";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's cancellation is rethrown rather than logged so that the watcher's poll
            // can tell an aborted refresh from a failed one; a client timeout is a failure.
            throw;
        }
        catch (Exception wex)
        {
            Log.Error("Web Request Exception: " + wex.Message);
            return "";
        }
    }

    /// <summary>
    /// Returns the raw reply text, or an empty string when the request fails. CB carries the
    /// integer value of the AppKind enum.
    /// </summary>
    public static async Task<String> GetToken(string uuid, AppKind app = AppKind.ATWS)
    {
        var forms = new Dictionary<string, string>
        {
            { "action", "token" },
            { "UUID", uuid },
            { "CB", ((int)app).ToString() }
        };

        Log.Debug($"Fetching token for UUID: {uuid}");
        // The "key=value; " string is built only for the debug log and is never sent; the
        // dictionary itself is what Post encodes.
        var data = new StringBuilder();
        foreach(var kvp in forms)
        {
            data.AppendFormat("{0}={1}; ", kvp.Key, kvp.Value);
        }
        Log.Debug($"Auth token payload: {data}");

        return await Post(forms);
    }

    /// <summary>
    /// Returns null when the reply is not XML or a required field fails to parse. When the XML has
    /// no data element, it returns a WorkStation with default values instead.
    /// </summary>
    public static async Task<WorkStation?> GetWorkStation(string uuid)
    {
        var parms = new Dictionary<string, string>()
        {
            { "action", "workstation" },
            { "UUID", uuid }
        };

        var ret = new WorkStation();


        var raw = await Post(parms);
        var xdoc = new XmlDocument();
        try
        {
            xdoc.LoadXml(raw);

            // The XmlNodeList indexer yields null rather than throwing when no data element
            // exists, so the null check below handles that case.
            var data = xdoc.GetElementsByTagName("data")[0];
            if (data != null)
            {
                // TryParse leaves county_number at 0 when the element is missing or not an
                // integer, so this field never fails the whole call.
                int.TryParse(data["county_number"]?.InnerText, out ret.county_number);
                ret.check_printer_enabled = data["check_printer_enabled"]?.InnerText == "1";
                ret.name = data["name"]?.InnerText ?? "";
                ret.check_printer = data["check_printer"]?.InnerText ?? "";
                // Unlike county_number, version and auto_update are required: a missing element
                // becomes "" and Parse throws, so the catch returns null. float.Parse reads a
                // point as the decimal separator in every culture.
                ret.version = float.Parse(data["version"]?.InnerText ?? "", System.Globalization.CultureInfo.InvariantCulture);
                // The integer is mapped to a bool by nonzero test, so "1" and "2" both give true,
                // "0" gives false, and non-numeric text throws.
                ret.autoUpdate = Convert.ToBoolean(Int32.Parse(data["auto_update"]?.InnerText ?? ""));

                // The optional elements are tested for presence first, so a missing one keeps its
                // default. A CBR or ATWS element that is present but non-numeric still throws and
                // nulls the whole result.
                if(data["countyName"] != null)
                {
                    ret.county_name = data["countyName"]?.InnerText ?? "";
                }

                if (data["UserType"] != null)
                {
                    ret.userType = data["UserType"]?.InnerText ?? "";
                } 

                if (data["CBR"] != null)
                {
                    ret.CBR = Convert.ToBoolean(Int32.Parse(data["CBR"]?.InnerText ?? ""));
                }

                if (data["ATWS"] != null)
                {
                    ret.ATWS = Convert.ToBoolean(Int32.Parse(data["ATWS"]?.InnerText ?? ""));
                }
            }
        }
        catch
        {
            // Any parse failure discards the partly filled object, so callers never receive a
            // half-populated WorkStation.
            return null;
        }

        return ret;
    }

    /// <summary>
    /// This is the only request that passes the cancellation token. Because Post runs before the
    /// try, an OperationCanceledException from it reaches the caller instead of being turned into
    /// null.
    /// </summary>
    public static async Task<List<CheckInfo>?> ListChecks(string uuid, 
                                                         AppKind app = AppKind.ATWS,
                                                         CancellationToken ct = default)
    {

        var ret = new List<CheckInfo>();

        var raw = await Post(new Dictionary<string, string>
        {
            {"action", "checks"},
            {"UUID", uuid },
            {"CB", ((int)app).ToString() }
        }, ct);

        var xdoc = new XmlDocument();
        try
        {
            xdoc.LoadXml(raw);

            // Each child of the first data element is treated as one check row. A missing data
            // element returns null, while an empty one yields an empty list.
            var rows = xdoc.GetElementsByTagName("data")[0]?.ChildNodes;
            if (rows == null)
            {
                return null;
            }

            // CheckNumber, PaymentAmount and CheckDate are parsed strictly, so one row missing any
            // of them makes the whole list null rather than skipping that row.
            foreach (XmlNode row in rows)
            {
                ret.Add(new CheckInfo
                {
                    CheckNumber = int.Parse(row["CheckNumber"]?.InnerText ?? ""),
                    Payee = row["Payee"]?.InnerText ?? "",
                    PaymentAmount = decimal.Parse(row["PaymentAmount"]?.InnerText ?? ""),
                    CheckDate = DateTime.Parse(row["CheckDate"]?.InnerText ?? ""),
                    CompanyName = row["CompanyName"]?.InnerText ?? "",
                });
            }

            Log.Info($"Fetched {ret.Count} checks.");

            foreach(var checkInfo in ret)
            {
                Log.Info($"Check #{checkInfo.CheckNumber} - {checkInfo.CheckDate} - {checkInfo.Payee} - {checkInfo.PaymentAmount}");
            }
        }
        catch (Exception e)
        {
            Log.Error("Failed to fetch check list.");
            Log.Error(e.Message);
            return null;
        }

        return ret;
    }

    /// <summary>
    /// Reads only the first child of the first data element. Text fields default to "", while
    /// CheckNumber, CheckDate and PaymentAmount are required and make the result null when absent
    /// or malformed.
    /// </summary>
    public static async Task<CheckInfo?> GetCheck(string uuid, int checkNum, AppKind app = AppKind.ATWS)
    {
        var chk = new CheckInfo();
        var xdoc = new XmlDocument();

        var raw = await Post(new Dictionary<string, string>
        {
            {"action", "checkinfo"},
            {"UUID", uuid },
            {"chknum", checkNum.ToString() },
            {"CB",  ((int)app).ToString() }
        });

        Log.Debug("GetCheck response: ");
        Log.Debug(raw);

        try
        {
            xdoc.LoadXml(raw);
            // Both indexers return null instead of throwing, so a missing data element and an
            // empty one both end in the null return below.
            var node = xdoc.GetElementsByTagName("data")[0]?.ChildNodes[0];
            if (node == null)
            {
                return null;
            }

            chk.CheckFormatID = node["CheckFormatID"]?.InnerText ?? "";
            chk.CheckFormatDescription = node["CheckFormatDescription"]?.InnerText ?? "";
            chk.CompanyName = node["CompanyName"]?.InnerText ?? "";
            chk.Street = node["tbl_CheckFormatInfo_Street"]?.InnerText ?? "";
            chk.Suite = node["tbl_CheckFormatInfo_Suite"]?.InnerText ?? "";
            chk.CityStateZipCode = node["CityStateZipCode"]?.InnerText ?? "";
            chk.PhoneNumber = node["PhoneNumber"]?.InnerText ?? "";
            chk.PrintNameAddressOnCheck = node["PrintNameAddressOnCheck"]?.InnerText ?? "";
            chk.DefaultBankAccountNumber = node["DefaultBankAccountNumber"]?.InnerText ?? "";
            // The MICR offsets arrive as decimals and are stored as hundredths, truncated toward
            // zero. For example, "0.25" becomes 25, "-0.5" becomes -50, and "1.237" becomes 123
            // because 123.7 is truncated. Missing or non-numeric text gives 0.
            float updown = 0f, leftright = 0f;
            float.TryParse(node["MICRoffsetUpDown"]?.InnerText, out updown);
            chk.MICRoffsetUpDown = (int)(updown * 100f);
            float.TryParse(node["MICRoffsetLeftRight"]?.InnerText, out leftright);
            chk.MICRoffsetLeftRight = (int)(leftright * 100f);
            chk.CheckTopLeftString = node["CheckTopLeftString"]?.InnerText ?? "";
            chk.CheckTopRightString = node["CheckTopRightString"]?.InnerText ?? "";
            chk.VoidAfterLine1 = node["VoidAfterLine1"]?.InnerText ?? "";
            chk.VoidAfterLine2 = node["VoidAfterLine2"]?.InnerText ?? "";
            chk.SignatureLineWording = node["SignatureLineWording"]?.InnerText ?? "";
            chk.AuxTitle1 = node["AuxTitle1"]?.InnerText ?? "";
            chk.AuxTitle2 = node["AuxTitle2"]?.InnerText ?? "";
            chk.DateLastModified = node["DateLastModified"]?.InnerText ?? "";
            chk.AuxTitle1_top = node["AuxTitle1_top"]?.InnerText ?? "";
            chk.AuxTitle1_left = node["AuxTitle1_left"]?.InnerText ?? "";
            chk.AuxTitle2_top = node["AuxTitle2_top"]?.InnerText ?? "";
            chk.AuxTitle2_left = node["AuxTitle2_left"]?.InnerText ?? "";
            chk.VoidAfterLine1_top = node["VoidAfterLine1_top"]?.InnerText ?? "";
            chk.VoidAfterLine1_left = node["VoidAfterLine1_left"]?.InnerText ?? "";
            chk.VoidAfterLine2_top = node["VoidAfterLine2_top"]?.InnerText ?? "";
            chk.VoidAfterLine2_left = node["VoidAfterLine2_left"]?.InnerText ?? "";
            chk.OptionalText1 = node["OptionalText1"]?.InnerText ?? "";
            chk.OptionalText1_bold = node["OptionalText1_bold"]?.InnerText ?? "";
            chk.OptionalText1_italics = node["OptionalText1_italics"]?.InnerText ?? "";
            chk.OptionalText1_underlined = node["OptionalText1_underlined"]?.InnerText ?? "";
            chk.OptionalText1_top = node["OptionalText1_top"]?.InnerText ?? "";
            chk.OptionalText1_left = node["OptionalText1_left"]?.InnerText ?? "";
            chk.OptionalText1_font = node["OptionalText1_font"]?.InnerText ?? "";
            chk.OptionalText1_fontSize = node["OptionalText1_fontSize"]?.InnerText ?? "";
            chk.OptionalText1_justified = node["OptionalText1_justified"]?.InnerText ?? "";
            chk.OptionalText2 = node["OptionalText2"]?.InnerText ?? "";
            chk.OptionalText2_bold = node["OptionalText2_bold"]?.InnerText ?? "";
            chk.OptionalText2_italics = node["OptionalText2_italics"]?.InnerText ?? "";
            chk.OptionalText2_underlined = node["OptionalText2_underlined"]?.InnerText ?? "";
            chk.OptionalText2_top = node["OptionalText2_top"]?.InnerText ?? "";
            chk.OptionalText2_left = node["OptionalText2_left"]?.InnerText ?? "";
            chk.OptionalText2_font = node["OptionalText2_font"]?.InnerText ?? "";
            chk.OptionalText2_fontSize = node["OptionalText2_fontSize"]?.InnerText ?? "";
            chk.OptionalText2_justified = node["OptionalText2_justified"]?.InnerText ?? "";
            chk.OptionalText3 = node["OptionalText3"]?.InnerText ?? "";
            chk.OptionalText3_bold = node["OptionalText3_bold"]?.InnerText ?? "";
            chk.OptionalText3_italics = node["OptionalText3_italics"]?.InnerText ?? "";
            chk.OptionalText3_underlined = node["OptionalText3_underlined"]?.InnerText ?? "";
            chk.OptionalText3_top = node["OptionalText3_top"]?.InnerText ?? "";
            chk.OptionalText3_left = node["OptionalText3_left"]?.InnerText ?? "";
            chk.OptionalText3_font = node["OptionalText3_font"]?.InnerText ?? "";
            chk.OptionalText3_fontSize = node["OptionalText3_fontSize"]?.InnerText ?? "";
            chk.OptionalText3_justified = node["OptionalText3_justified"]?.InnerText ?? "";
            chk.OptionalText4 = node["OptionalText4"]?.InnerText ?? "";
            chk.OptionalText4_bold = node["OptionalText4_bold"]?.InnerText ?? "";
            chk.OptionalText4_italics = node["OptionalText4_italics"]?.InnerText ?? "";
            chk.OptionalText4_underlined = node["OptionalText4_underlined"]?.InnerText ?? "";
            chk.OptionalText4_top = node["OptionalText4_top"]?.InnerText ?? "";
            chk.OptionalText4_left = node["OptionalText4_left"]?.InnerText ?? "";
            chk.OptionalText4_font = node["OptionalText4_font"]?.InnerText ?? "";
            chk.OptionalText4_fontSize = node["OptionalText4_fontSize"]?.InnerText ?? "";
            chk.OptionalText4_justified = node["OptionalText4_justified"]?.InnerText ?? "";
            chk.OptionalText5 = node["OptionalText5"]?.InnerText ?? "";
            chk.OptionalText5_bold = node["OptionalText5_bold"]?.InnerText ?? "";
            chk.OptionalText5_italics = node["OptionalText5_italics"]?.InnerText ?? "";
            chk.OptionalText5_underlined = node["OptionalText5_underlined"]?.InnerText ?? "";
            chk.OptionalText5_top = node["OptionalText5_top"]?.InnerText ?? "";
            chk.OptionalText5_left = node["OptionalText5_left"]?.InnerText ?? "";
            chk.OptionalText5_font = node["OptionalText5_font"]?.InnerText ?? "";
            chk.OptionalText5_fontSize = node["OptionalText5_fontSize"]?.InnerText ?? "";
            chk.OptionalText5_justified = node["OptionalText5_justified"]?.InnerText ?? "";
            // These three parses are the required fields; any failure here jumps to the catch and
            // discards the whole layout.
            chk.CheckNumber = int.Parse(node["CheckNumber"]?.InnerText ?? "");
            chk.CheckDate = DateTime.Parse(node["CheckDate"]?.InnerText ?? "");
            chk.Payee = node["Payee"]?.InnerText ?? "";
            chk.PaymentAmount = decimal.Parse(node["PaymentAmount"]?.InnerText ?? "");
            chk.CheckMemo = node["CheckMemo"]?.InnerText ?? "";
            chk.Voucher = node["Voucher"]?.InnerText ?? "";
            chk.BankAccountNumber = node["BankAccountNumber"]?.InnerText ?? "";
            chk.BankName = node["BankName"]?.InnerText ?? "";
            chk.ABAnumber = node["ABAnumber"]?.InnerText ?? "";
            chk.RoutingCode = node["RoutingCode"]?.InnerText ?? "";
            chk.tbl_BankAccounts_Street = node["tbl_BankAccounts_Street"]?.InnerText ?? "";
            chk.tbl_BankAccounts_Suite = node["tbl_BankAccounts_Suite"]?.InnerText ?? "";
            chk.City = node["City"]?.InnerText ?? "";
            chk.StateProvince = node["StateProvince"]?.InnerText ?? "";
            chk.ZipCode = node["ZipCode"]?.InnerText ?? "";
            chk.MICRline = node["MICRline"]?.InnerText ?? "";

            // Only text that parses to the integer 1 turns MICR printing on; a missing element,
            // "0" or non-numeric text leaves it off.
            var micrPrint = 0;
            Int32.TryParse(node["PrintMICRLine"]?.InnerText, out micrPrint);
            chk.PrintMICRline = micrPrint == 1;

            chk.CauseNo = node["CauseNo"]?.InnerText ?? "";
            chk.TaxWarrantNo = node["TaxWarrantNo"]?.InnerText ?? "";
        }
        catch
        {
            return null;
        }

        return chk;
    }

    /// <summary>
    /// Succeeds only when the reply body is exactly "OK". Any other text, a failed request or an
    /// empty reply gives false.
    /// </summary>
    public static async Task<bool> GetLock(string uuid, int checkNum, AppKind app = AppKind.ATWS)
    {
        var parms = new Dictionary<string, string>
        {
            {"action", "lock"},
            {"UUID", uuid },
            {"chknum", checkNum.ToString() },
            { "CB", ((int)app).ToString() }
        };

        var response = await Post(parms);
        Log.Debug($"Get lock response for check #{checkNum}: {response}");

        return response == "OK";
    }

    /// <summary>
    /// Sends the same parameters as GetLock with the "unlock" action and uses the same exact "OK"
    /// test.
    /// </summary>
    public static async Task<bool> ClearLock(string uuid, int checkNum, AppKind app = AppKind.ATWS)
    {
        var parms = new Dictionary<string, string>
        {
            {"action", "unlock"},
            {"UUID", uuid },
            {"chknum", checkNum.ToString() },
            { "CB", ((int)app).ToString() }
        };

        var response = await Post(parms);
        Log.Debug($"Clear lock response for check #{checkNum}: {response}");

        return response == "OK";
    }

    /// <summary>
    /// Returns the reply text unchanged for the caller to interpret; a failed request yields an
    /// empty string.
    /// </summary>
    public static async Task<string> CheckPrinted(string uuid, int checkNum, AppKind app = AppKind.ATWS)
    {
        var response = await Post(new Dictionary<string, string>
        {
            {"action", "printed"},
            {"UUID", uuid},
            {"chknum", checkNum.ToString()},
            { "CB", ((int)app).ToString() }
        });

        Log.Debug($"Check printed response for check #{checkNum}: {response}");

        return response;
    }

    /// <summary>
    /// Sends no CB field, unlike the check requests, and reports success only on an exact "OK"
    /// reply.
    /// </summary>
    public static async Task<bool> UpdateWorkStationSettings(string uuid,
                                                             string name,
                                                             string checkprinter_name)
    {
        var parms = new Dictionary<string, string>
        {
            {"action", "workstationUpdate"},
            {"UUID", uuid},
            {"name", name},
            {"printer", checkprinter_name}
        };

        Log.Debug("Sending workstation update.");
        Log.Debug($"New name: {name}, new printer: {checkprinter_name}");
        var raw = await Post(parms);
        Log.Debug($"Update WorkStation response: {raw}");

        return raw == "OK";
    }

    /// <summary>
    /// Uses a GET through the shared client, which throws on a non-success status, so HTTP errors
    /// also end in false. FileMode.Create creates the file or truncates an existing one, and
    /// FileShare.None blocks other opens while it is written.
    /// </summary>
    public static async Task<bool> DownloadFile(string url, string outputPath)
    {
        try
        {
            using (var downloadStream = await _client.GetStreamAsync(url))
            {
                using (var fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await downloadStream.CopyToAsync(fileStream);
                    return true;
                }
            }
        }      
        catch(Exception e)
        {
            Log.Error($"Error occurred while downlaoding file from url {url}, to file {outputPath}");
            Log.Error(e.Message);
            if (e.StackTrace != null)
            {
                Log.Error(e.StackTrace);
            }
            return false;
        }
    }

    /// <summary>
    /// Returns null when the reply has no data element or no parseable version. A missing location
    /// becomes an empty string.
    /// </summary>
    public static async Task<VersionInfo?> PreUpdate(string uuid)
    {
        var versionInfo = new VersionInfo();

        var raw = await Post(new Dictionary<string, string> 
        {
            {"action", "preUpdate"},
            {"UUID",  uuid }
        });

        var xdoc = new XmlDocument();
        try
        {
            xdoc.LoadXml(raw);
            var data = xdoc.GetElementsByTagName("data")[0];
            if (data == null)
            {
                return null;
            }

            versionInfo.Version = Convert.ToSingle(data["version"]?.InnerText ?? "", System.Globalization.CultureInfo.InvariantCulture);
            versionInfo.Location = data["location"]?.InnerText ?? "";
        }
        catch
        {
            return null;
        }

        return versionInfo;
    }

    /// <summary>
    /// The version is formatted with a decimal point and the raw reply text is returned, with
    /// an empty string on failure.
    /// </summary>
    public static async Task<string> PostUpdate(string uuid, float version)
    {
        var raw = await Post(new Dictionary<string, string> 
        {
            {"action", "postUpdate"},
            {"UUID",  uuid},
            {"version", version.ToString(System.Globalization.CultureInfo.InvariantCulture) }
        });

        return raw;
    }

    /// <summary>
    /// The format keeps at least one digit on each side of the point and at most five decimals. For
    /// example, 2 is sent as "2.0", 1.5 as "1.5", and 0.123456 is rounded to "0.12346".
    /// </summary>
    public static async Task<bool> ReportSpecs(string uuid, string OSVer, float FWver)
    {
        var raw = await Post(new Dictionary<string, string> 
        {
            {"action", "reportSpecs"},
            {"OS", OSVer},
            {"FW", FWver.ToString("#0.0####") }
        });

        return raw == "OK";
    }

    /// <summary>
    /// Returns false when the log file is missing, when reading it throws, or when the reply is
    /// anything but "OK".
    /// </summary>
    public static async Task<bool> PushDiagnostics(string uuid)
    {
        var filePath = HardwareService.GetLogFilePath();
        if(!File.Exists(filePath))
        {
            // Log file not found, nothing to push.
            return false;
        }

        try
        {
            // Reading by lines and joining with '\n' sends LF line endings whatever the file used
            // and drops a trailing newline.
            var log = string.Join('\n', File.ReadAllLines(filePath));
            var raw = await Post(new Dictionary<string, string>
            {
                {"action", "pushDiagnostics" },
                {"UUID", uuid },
                {"filename", HardwareService.GetLogFilePath() },
                {"log", log }
            });

            return raw == "OK";
        }
        catch
        {
            Log.Error("Failed to upload logs to diagnostics endpoint.");
        }
        

        return false;
    }

    /// <summary>
    /// Returns the raw reply text. A null printer name is sent as an empty string, and the version
    /// is formatted with a decimal point.
    /// </summary>
    public static async Task<String> RegisterWorkstation(string uuid, 
                                                          string token, 
                                                          string workstationName, 
                                                          string registrationCode, 
                                                          string printerName, 
                                                          float version,
                                                          AppKind app = AppKind.ATWS)
    {
        var data = new Dictionary<string, string>
        {
            { "action", "register2" },
            { "UUID", uuid },
            { "token", token },
            { "code", registrationCode },
            { "name", workstationName },
            { "printer", printerName ?? string.Empty },
            { "version", version.ToString(System.Globalization.CultureInfo.InvariantCulture) },
            { "CB", ((int)app).ToString() }
        };

        return await Post(data);
    }
}

/// <summary>
/// Polls the check queue for one UUID and reports each result through events. The object owns its
/// token source and timer, and it must be disposed to stop polling.
/// </summary>
public sealed class CheckQueueWatcher : IDisposable
{
    public sealed class ChecksUpdatedEventArgs : EventArgs
    {
        public IReadOnlyList<CheckInfo> Checks { get; }

        public ChecksUpdatedEventArgs(IReadOnlyList<CheckInfo> checks)
            => Checks = checks;
    }

    /// <summary>
    /// ChecksUpdated is raised only with a non-null list. RefreshingChanged is raised with true at
    /// the start of each poll and with false at its end, unless the poll was cancelled.
    /// </summary>
    public event EventHandler<ChecksUpdatedEventArgs>? ChecksUpdated;
    public event EventHandler<bool>? RefreshingChanged;

    private readonly TimeSpan _interval;
    private readonly string _uuid;
    /// <summary>
    /// RefreshNow replaces this source, and each loop keeps the token it was started with, so
    /// cancelling an old source ends only that loop.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Each loop assigns its own timer here, so this field holds the timer of the most recently
    /// started loop.
    /// </summary>
    private PeriodicTimer? _timer;
    private bool _disposed;

    public CheckQueueWatcher(string uuid, TimeSpan? interval = null)
    {
        _uuid = uuid;
        // When no interval is given, polling defaults to every 60 seconds.
        _interval = interval ?? TimeSpan.FromSeconds(60);
    }

    /// <summary>
    /// The first poll runs immediately rather than after one interval. The async loop runs
    /// synchronously up to its first real await, so RefreshingChanged(true) fires on the caller's
    /// thread before Start returns.
    /// </summary>
    public void Start()
    {
        ThrowIfDisposed();
        // Fire-and-forget: runs until cancelled or disposed
        _ = RunLoopAsync(_cts.Token);
    }

    /// <summary>
    /// The new source is installed before the old one is cancelled, so Start reads a live token.
    /// Cancelling the old token aborts that loop's in-flight request or its wait for the next tick.
    /// </summary>
    public void RefreshNow()
    {
        ThrowIfDisposed();
        // Restart the loop so the next refresh happens immediately
        // rather than waiting for the current tick.
        var oldCts = _cts;
        _cts = new CancellationTokenSource();
        oldCts.Cancel();
        oldCts.Dispose();
        // Disposing the timer makes a pending WaitForNextTickAsync return false, so an old loop
        // that was waiting exits through the break.
        _timer?.Dispose();
        _timer = null;
        Start();
    }

    /// <summary>
    /// Repeated calls do nothing after the first. Afterwards, Start and RefreshNow throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cts.Cancel();
        _cts.Dispose();
        _timer?.Dispose();
    }

    /// <summary>
    /// Polls first and then waits. With a 60-second interval, polls run at about 0, 60 and 120
    /// seconds. Because PeriodicTimer keeps at most one missed tick, a poll slower than the
    /// interval is followed at once by the next poll, not by several.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken token)
    {
        // The timer is created inside the loop so that RefreshNow's restart gets a fresh timer
        // instead of reusing a disposed one.
        var timer = _timer = new PeriodicTimer(_interval);

        try
        {
            while (!token.IsCancellationRequested)
            {
                // Run the poll work
                await PollOnceAsync(token);

                // Wait for next tick (throws OperationCanceledException when token is cancelled)
                if (!await timer.WaitForNextTickAsync(token))
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on dispose — swallow it
        }
    }

    /// <summary>
    /// A null list from ListChecks means the fetch or parse failed. In that case no ChecksUpdated
    /// is raised, but RefreshingChanged(false) is still sent, so a listener's busy state is
    /// cleared.
    /// </summary>
    private async Task PollOnceAsync(CancellationToken token)
    {
        if (token.IsCancellationRequested) return;

        // Signal that a refresh has started
        RefreshingChanged?.Invoke(this, true);

        List<CheckInfo>? checks;
        try
        {
            // Passing the loop's token lets RefreshNow and Dispose abort the HTTP request itself,
            // which surfaces as the OperationCanceledException caught below.
            checks = await AuthService.ListChecks(_uuid, AppService.App, token);
        }
        catch (OperationCanceledException)
        {
            // Refresh was aborted — don't fire ChecksUpdated
            return;
        }

        // If we were cancelled after fetching, discard the result
        if (token.IsCancellationRequested) return;

        // Listeners receive no event on failure, so nothing replaces the list they last received.
        if (checks != null)
        {
            ChecksUpdated?.Invoke(this, new ChecksUpdatedEventArgs(checks));
        }

        // Signal that refresh is complete (only reached if not cancelled above)
        RefreshingChanged?.Invoke(this, false);
    }

    /// <summary>
    /// Guards the public entry points; Dispose uses its own flag check, which makes it idempotent.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(CheckQueueWatcher));
    }
}
