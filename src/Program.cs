/*
 * Hosts a WebView2 page served from the local "ui" folder and carries out its commands. The
 * commands save and open project JSON, print the page to PDF, export official forms and open IRS
 * links. Page messages carry a "command" and are handled one at a time; results and errors go back
 * as JSON messages. LicenseService keeps a receipt file in local application data, tied to a
 * six-digit id derived from the machine. A stored receipt decides whether outputs carry DEMO
 * marks, and a passcode beginning "LFS" locks use to one filing identity and tax year. Save, open,
 * PDF export and official export each check projects against that identity.
 */
using ForeignTrust.Reporting;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Standard WinForms startup settings, applied once in Main before the first window is created.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}

namespace ForeignTrust.Reporting
{
    static class LicenseService
    {
        /// <summary>
        /// Folder for the license receipt, the fallback installation id and the WebView2 profile.
        /// </summary>
        static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ForeignTrust3520");
        static readonly string LicensePath = Path.Combine(DataDir, "license-v14.json");
        /// <summary>
        /// Used only when the Windows MachineGuid cannot be read or is blank.
        /// </summary>
        static readonly string FallbackMachineIdPath = Path.Combine(DataDir, "installation.id");
        /// <summary>
        /// Project field keys that, together with taxYear, form the identity a single-use license
        /// is locked to.
        /// </summary>
        internal static readonly string[] IdentityFields = { "fName", "fTin", "fSpouseTin",
            "fTrust", "fTrustEin", "aTrust", "aEin" };

        /// <summary>
        /// Prefers the registry MachineGuid; any exception there is swallowed. Otherwise it creates
        /// a random id once in installation.id and reuses it, so the result stays stable across
        /// runs.
        /// </summary>
        static string MachineId()
        {
            try
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                string? value = key?.GetValue("MachineGuid")?.ToString();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            catch { }
            Directory.CreateDirectory(DataDir);
            if (File.Exists(FallbackMachineIdPath)) return File.ReadAllText(FallbackMachineIdPath).Trim();
            string id = Guid.NewGuid().ToString("N");
            File.WriteAllText(FallbackMachineIdPath, id);
            return id;
        }

        /// <summary>
        /// Hashes the prefixed, upper-cased machine id with SHA-256, reads the first four bytes as
        /// a UInt32 and takes it modulo 1,000,000. The result is padded to six digits (42 becomes
        /// "000042"), which Digits relies on.
        /// </summary>
        static string UserId() => (BitConverter.ToUInt32(SHA256.HashData(
            Encoding.UTF8.GetBytes("FORM3520A:" + MachineId().Trim().ToUpperInvariant())), 0) % 1000000
            ).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads the id's digit pairs at positions 4–5, 2–3 and 0–1, adds 11, 13 and 17 modulo 100,
        /// and joins them as two-digit strings. For example, id "123456" gives 67, 47 and 29, so
        /// "674729".
        /// </summary>
        internal static string Digits(string id) => string.Concat(new[]
        {
            (int.Parse(id.Substring(4, 2)) + 11) % 100,
            (int.Parse(id.Substring(2, 2)) + 13) % 100,
            (int.Parse(id.Substring(0, 2)) + 17) % 100
        }.Select(n => n.ToString("D2", CultureInfo.InvariantCulture)));

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so Activate upper-cases the code before
        /// calling this.
        /// </summary>
        static bool Verify(string id, string code) =>
            code.Length == 9 &&
            (code.StartsWith("LFS", StringComparison.Ordinal) || code.StartsWith("LFX", StringComparison.Ordinal)) &&
            code.Substring(3) == Digits(id);

        /// <summary>
        /// Any read or parse failure gives null, and so does a receipt whose UserId differs from
        /// this installation's id.
        /// </summary>
        static Receipt? ReadReceipt()
        {
            try
            {
                Receipt? receipt = JsonSerializer.Deserialize<Receipt>(File.ReadAllText(LicensePath));
                return receipt != null && receipt.UserId == UserId() ? receipt : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A receipt counts as active only if it has not been removed and has a valid passcode. A
        /// non-"LFX" receipt must also hold every identity key plus taxYear, because CanUse and
        /// Activate index into it.
        /// </summary>
        static Receipt? StoredReceipt()
        {
            Receipt? r = ReadReceipt();
            if (r == null || r.RemovedAt != null || string.IsNullOrEmpty(r.Passcode)) return null;
            if (!Verify(r.UserId, r.Passcode)) return null;
            if (!r.Passcode.StartsWith("LFX") &&
                (r.Identity == null || !IdentityFields.Append("taxYear").All(r.Identity.ContainsKey))) return null;
            return r;
        }

        /// <summary>
        /// True only when this installation's receipt carries RemovedAt, which is the record
        /// RemoveLicense writes.
        /// </summary>
        internal static bool IsExpired() => ReadReceipt()?.RemovedAt != null;

        internal static bool RemoveLicense()
        {
            Receipt? r = StoredReceipt();
            if (r == null) return false;
            // The replacement keeps only UserId and RemovedAt. With an empty passcode,
            // StoredReceipt returns null from then on.
            WriteReceipt(new Receipt { UserId = r.UserId, RemovedAt = DateTime.UtcNow });
            return true;
        }

        static void WriteReceipt(Receipt receipt)
        {
            Directory.CreateDirectory(DataDir);
            // The temporary file sits beside the receipt, so the move replaces it whole, and the
            // finally block cleans up after a failed write or move.
            string temp = LicensePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(receipt), new UTF8Encoding(false));
                File.Move(temp, LicensePath, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Returns "" for a non-object, a missing key or a non-string value, so identity
        /// comparisons never throw on odd input.
        /// </summary>
        static string Read(JsonElement obj, string key)
        {
            if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(key, out JsonElement value) ||
                value.ValueKind != JsonValueKind.String) return "";
            return (value.GetString() ?? "").Trim();
        }

        /// <summary>
        /// Throws if the project has no "fields" object. Missing identity fields become "" and
        /// taxYear comes from the project root.
        /// </summary>
        static Dictionary<string, string> Identity(JsonElement project)
        {
            JsonElement fields = project.GetProperty("fields");
            Dictionary<string, string> identity = IdentityFields.ToDictionary(k => k, k => Read(fields, k));
            identity["taxYear"] = Read(project, "taxYear");
            return identity;
        }

        /// <summary>
        /// Collapses whitespace and upper-cases, so "Smith  Trust " matches "smith trust".
        /// </summary>
        static string Normalize(string s) =>
            string.Join(" ", s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

        /// <summary>
        /// Checks only the keys of a against b; keys present only in b are ignored.
        /// </summary>
        static bool Same(Dictionary<string, string> a, Dictionary<string, string> b) =>
            a.All(kv => b.TryGetValue(kv.Key, out string? other) && Normalize(kv.Value) == Normalize(other));

        static bool Sample(JsonElement project) =>
            project.TryGetProperty("sampleData", out JsonElement sample) && sample.ValueKind == JsonValueKind.True;

        internal static bool IsRegistered() => StoredReceipt() != null;

        /// <summary>
        /// An "LFX" receipt allows any project, sample data included. An "LFS" receipt needs a
        /// non-sample project whose identity matches the stored one.
        /// </summary>
        internal static bool CanUse(JsonElement project)
        {
            Receipt? r = StoredReceipt();
            if (r == null) return false;
            if (r.Passcode.StartsWith("LFX")) return true;
            return !Sample(project) && Same(r.Identity!, Identity(project));
        }

        /// <summary>
        /// Beyond CanUse, the plan's sample flag must equal the project's. Under a single-use
        /// license, the plan's tax year must also match, and each form's first-page identity and
        /// period boxes must equal the project's values.
        /// </summary>
        internal static bool CanExportOfficial(JsonElement project, JsonElement plan)
        {
            if (!CanUse(project) || Sample(project) != Sample(plan)) return false;
            if (!IsSingle()) return true;
            Dictionary<string, string> identity = Identity(project);
            if (Read(plan, "taxYear") != identity["taxYear"]) return false;
            foreach (JsonElement doc in plan.GetProperty("docs").EnumerateArray())
            {
                string form = Read(doc, "form");
                if (form != "3520" && form != "3520A") return false;
                // Maps each form's first-page PDF box names to identity keys; Form 3520A names use
                // two-digit numbers.
                Dictionary<string, string> boxes = form == "3520"
                    ? new()
                    {
                        { "f1_6[0]", "fName" },
                        { "f1_7[0]", "fTin" },
                        { "f1_9[0]", "fSpouseTin" },
                        { "f1_15[0]", "fTrust" },
                        { "f1_16[0]", "fTrustEin" }
                    }
                    : new()
                    {
                        { "f1_06[0]", "aTrust" },
                        { "f1_07[0]", "aEin" }
                    };
                // Exactly one planned page may use template page 0; zero or duplicate first pages
                // fail the check.
                JsonElement[] firstPages = doc.GetProperty("pages").EnumerateArray()
                    .Where(p => p.GetProperty("templatePage").GetInt32() == 0).ToArray();
                if (firstPages.Length != 1) return false;
                JsonElement fields = firstPages[0].GetProperty("fields");
                foreach (KeyValuePair<string, string> box in boxes)
                {
                    // A missing box reads as "", which passes only when the licensed identity
                    // value is also empty.
                    string value = fields.TryGetProperty(box.Key, out JsonElement element) ? Read(element, "value") : "";
                    if (Normalize(value) != Normalize(identity[box.Value])) return false;
                }
                if (!MatchesPeriod(project, fields, form, identity["taxYear"])) return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the first page's tax-period boxes 1–5 against the project. For a calendar year,
        /// box 1 holds the two-digit year (for example "25" for 2025) and boxes 2–5 are empty. For
        /// a fiscal year, box 1 is empty and boxes 2–5 hold the begin and end dates as "MM/dd" and
        /// "yy".
        /// </summary>
        internal static bool MatchesPeriod(JsonElement project, JsonElement boxes, string form, string year)
        {
            if (year != "2025" && year != "2026") return false;
            JsonElement fields = project.GetProperty("fields");
            bool filer = form == "3520";
            string Box(int n)
            {
                // Produces "f1_1[0]" for Form 3520 and "f1_01[0]" for Form 3520A.
                string name = "f1_" + n.ToString(filer ? "0" : "00", CultureInfo.InvariantCulture) + "[0]";
                return boxes.TryGetProperty(name, out JsonElement box) ? Read(box, "value") : "";
            }
            string begin = Read(fields, filer ? "fYearBegin" : "aYearBegin");
            string end = Read(fields, filer ? "fYearEnd" : "aYearEnd");
            // Form 3520 is fiscal when fPeriod says so. Form 3520A is fiscal whenever either date
            // is set and the pair is not exactly 1 January to 31 December of the year. For
            // example, 2025-07-01 to 2026-06-30 with year "2026" expects "07/01", "25", "06/30",
            // "26".
            bool fiscal = filer
                ? Read(fields, "fPeriod") == "fiscal"
                : (begin.Length != 0 || end.Length != 0) && (begin != year + "-01-01" || end != year + "-12-31");
            if (!fiscal)
                return Box(1) == year.Substring(2) && Enumerable.Range(2, 4).All(n => Box(n) == "");
            // Both dates must parse as exact "yyyy-MM-dd", the start must not come after the
            // finish, and the period must end within the tax year.
            if (!DateTime.TryParseExact(begin, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime start) ||
                !DateTime.TryParseExact(end, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime finish) ||
                start > finish || finish.Year.ToString(CultureInfo.InvariantCulture) != year) return false;
            return Box(1) == "" &&
                Box(2) == start.ToString("MM/dd", CultureInfo.InvariantCulture) &&
                Box(3) == start.ToString("yy", CultureInfo.InvariantCulture) &&
                Box(4) == finish.ToString("MM/dd", CultureInfo.InvariantCulture) &&
                Box(5) == finish.ToString("yy", CultureInfo.InvariantCulture);
        }

        internal static bool IsSingle() => StoredReceipt()?.Passcode.StartsWith("LFS") ?? false;

        /// <summary>
        /// Shape sent to the page. The edition is "expired" after removal, "demo" with no receipt,
        /// and otherwise "single" or "full"; activatedAt uses the round-trip "O" format.
        /// </summary>
        internal static object Status()
        {
            Receipt? r = StoredReceipt();
            return new
            {
                userId = UserId(),
                registered = r != null,
                edition = r == null ? (IsExpired() ? "expired" : "demo") : (r.Passcode.StartsWith("LFS") ? "single" : "full"),
                activatedAt = r != null ? r.ActivatedAt.ToString("O") : null,
                identity = r?.Identity
            };
        }

        /// <summary>
        /// Returns null on success, otherwise a message for the user.
        /// </summary>
        internal static string? Activate(string code, JsonElement project, bool confirmed)
        {
            string id = UserId();
            code = (code ?? "").Trim().ToUpperInvariant();
            if (!Verify(id, code)) return "Invalid registration passcode for this installation.";
            Receipt? existing = StoredReceipt();
            bool single = code.StartsWith("LFS");
            // Checked before the single-use branch, so any new code is refused while a full
            // license is active. A full code entered over a single-use receipt replaces it.
            if (existing?.Passcode.StartsWith("LFX") == true) return "A full-use license is already active.";
            Dictionary<string, string>? identity = null;
            if (single)
            {
                if (!confirmed) return "Confirm the filing identity before registering a single-use license.";
                if (Sample(project)) return "Remove fictional sample data before registration.";
                identity = Identity(project);
                string year = identity["taxYear"];
                if (year != "2025" && year != "2026") return "Select a supported tax year.";
                // At least one filer or trust name is required.
                if (identity["fName"].Length == 0 && identity["aTrust"].Length == 0 && identity["fTrust"].Length == 0)
                    return "Enter the filer name or foreign trust name before registration.";
                // && binds tighter than ||, so each clause pairs an identification number with its
                // own name.
                if (identity["fTin"].Length > 0 && identity["fName"].Length == 0 ||
                    identity["fTrustEin"].Length > 0 && identity["fTrust"].Length == 0 ||
                    identity["aEin"].Length > 0 && identity["aTrust"].Length == 0)
                    return "Enter the corresponding filer or trust name for each identification number.";
                if (identity["fTrust"].Length > 0 && identity["aTrust"].Length > 0 &&
                    Normalize(identity["fTrust"]) != Normalize(identity["aTrust"]))
                    return "Single-use registration requires the same trust name on both forms.";
                // EINs are compared after removing hyphens and spaces, so "12-3456789" equals "123
                // 456789".
                if (identity["fTrustEin"].Length > 0 && identity["aEin"].Length > 0 &&
                    identity["fTrustEin"].Replace("-", "").Replace(" ", "") != identity["aEin"].Replace("-", "").Replace(" ", ""))
                    return "Single-use registration requires the same trust EIN on both forms.";
                if (existing != null && !Same(existing.Identity!, identity))
                    return "This single-use license is already locked to another filing identity.";
                // Re-entering a single-use code for the same identity succeeds without rewriting,
                // keeping the original ActivatedAt.
                if (existing != null) return null;
            }
            // A full license is stored with a null Identity.
            WriteReceipt(new Receipt { UserId = id, Passcode = code, ActivatedAt = DateTime.UtcNow, Identity = identity });
            return null;
        }

        /// <summary>
        /// JSON shape of the receipt file; properties serialize under these names.
        /// </summary>
        sealed class Receipt
        {
            public DateTime ActivatedAt { get; set; }
            public DateTime? RemovedAt { get; set; }
            public Dictionary<string, string>? Identity { get; set; }
            public string UserId { get; set; } = "";
            public string Passcode { get; set; } = "";
        }
    }

internal static class Program{
  [STAThread]static void Main(){ApplicationConfiguration.Initialize();ArialFontResolver.Register();Application.Run(new MainWindow());}
}

internal sealed class MainWindow:Form{
  /// <summary>
  /// closeApproved lets the second Close through. closeCheckInProgress stops overlapping checks.
  /// operationInProgress serializes page commands and also blocks closing while one runs.
  /// </summary>
  bool closeApproved,closeCheckInProgress,operationInProgress;
  readonly WebView2 browser=new(){Dock=DockStyle.Fill};
  readonly string uiDir=Path.Combine(AppContext.BaseDirectory,"ui");
  /// <summary>
  /// WebView2 user data folder, kept under the same application data folder as the license receipt.
  /// </summary>
  readonly string profileDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ForeignTrust3520","WebView2Profile");
  public MainWindow(){
    Text="Form 3520 / 3520-A — Foreign Trust Reporting";Width=1440;Height=940;MinimumSize=new Size(1000,680);StartPosition=FormStartPosition.CenterScreen;
    if(File.Exists(Path.Combine(AppContext.BaseDirectory,"app.ico")))Icon=new Icon(Path.Combine(AppContext.BaseDirectory,"app.ico"));
    Controls.Add(browser);
    Shown+=async(_,_)=>await StartBrowser();
    FormClosing+=ConfirmClose;
  }

  /// <summary>
  /// The first user close is always cancelled while the page is loaded, and the page is asked about
  /// unsaved changes. On approval, closeApproved is set and Close is called again, which passes the
  /// first check. Closes not started by the user, or before WebView2 is ready, go straight through.
  /// </summary>
  async void ConfirmClose(object? sender,FormClosingEventArgs e){
    if(closeApproved||browser.CoreWebView2==null||e.CloseReason!=CloseReason.UserClosing)return;
    e.Cancel=true;
    if(closeCheckInProgress||operationInProgress)return;
    closeCheckInProgress=true;
    try{
      // The result is JSON text. Only the literal "false" skips the prompt; null (no FTApp) or
      // "true" asks, with No as the default button.
      var dirty=await browser.CoreWebView2.ExecuteScriptAsync("window.FTApp ? window.FTApp.hasUnsavedChanges() : null");
      if(dirty!="false"&&MessageBox.Show(this,"Close the application? Unsaved changes will be lost. Choose No to return and save your project.","Close Foreign Trust Reporting",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
      closeApproved=true;Close();
    }catch{
      MessageBox.Show(this,"Unable to check for unsaved changes. Save your project and try again.","Close application");
    }finally{closeCheckInProgress=false;}
  }

  async Task StartBrowser(){
    if(!File.Exists(Path.Combine(uiDir,"index.html"))){
      MessageBox.Show("The application user-interface files are missing from the 'ui' folder. Reinstall the program.","Missing UI",MessageBoxButtons.OK,MessageBoxIcon.Error);return;}
    try{
      Directory.CreateDirectory(profileDir);
      // A null browser folder uses the installed runtime; profileDir becomes the user data folder.
      var environment=await CoreWebView2Environment.CreateAsync(null,profileDir);
      await browser.EnsureCoreWebView2Async(environment);
      browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled=false;
      browser.CoreWebView2.Settings.AreDevToolsEnabled=false;
      browser.CoreWebView2.Settings.IsStatusBarEnabled=false;
      browser.CoreWebView2.Settings.IsWebMessageEnabled=true;
      browser.CoreWebView2.SetVirtualHostNameToFolderMapping("ft.local",uiDir,CoreWebView2HostResourceAccessKind.DenyCors);
      // Only navigations within ft.local are allowed. New-window requests are marked handled
      // without a window being supplied.
      browser.CoreWebView2.NavigationStarting+=(_,e)=>{if(!e.Uri.StartsWith("https://ft.local/",StringComparison.OrdinalIgnoreCase))e.Cancel=true;};
      browser.CoreWebView2.NewWindowRequested+=(_,e)=>e.Handled=true;
      browser.CoreWebView2.WebMessageReceived+=async(_,e)=>{
        if(Uri.TryCreate(e.Source,UriKind.Absolute,out var uri)&&uri.Scheme==Uri.UriSchemeHttps&&uri.Host=="ft.local"&&uri.AbsolutePath=="/index.html")await HandleMessage(e.WebMessageAsJson);
      };
      browser.CoreWebView2.Navigate("https://ft.local/index.html");
    }catch(WebView2RuntimeNotFoundException){
      MessageBox.Show("Microsoft Edge WebView2 Runtime is required. Install the Evergreen WebView2 Runtime from Microsoft and start the application again.","WebView2 Runtime Required",MessageBoxButtons.OK,MessageBoxIcon.Warning);
    }catch(Exception ex){MessageBox.Show("Unable to initialize WebView2: "+ex.Message,"Startup Error",MessageBoxButtons.OK,MessageBoxIcon.Error);}
  }

  /// <summary>
  /// A message arriving while another is being handled is dropped, not queued. Unknown commands are
  /// ignored, and any exception becomes an "error" reply carrying its message.
  /// </summary>
  async Task HandleMessage(string json){
    if(operationInProgress)return;
    operationInProgress=true;
    try{
      using var doc=JsonDocument.Parse(json);var root=doc.RootElement;
      var cmd=root.TryGetProperty("command",out var c)?c.GetString()??"":"";
      switch(cmd){
        case "save":Save(root);break;
        case "open":Open();break;
        case "pdf":await Pdf(root);break;
        case "official-pdf":ExportOfficial(root);break;
        case "open-url":OpenUrl(root);break;
        case "license-status":Reply(new{type="license-status",data=LicenseService.Status()});break;
        case "remove-license":RemoveLicense();break;
        case "activate-license":ActivateLicense(root);break;
      }
    }catch(Exception ex){Reply(new{type="error",message=ex.Message});}
    finally{operationInProgress=false;}
  }
  void ActivateLicense(JsonElement root){
    var passcode=root.TryGetProperty("passcode",out var pc)?(pc.GetString()??""):"";
    var project=root.GetProperty("project");
    var ownsProject=root.TryGetProperty("confirmed",out var o)&&o.ValueKind==JsonValueKind.True;
    var error=LicenseService.Activate(passcode,project,ownsProject);
    // A null result from Activate means success.
    Reply(new{type="license-status",data=LicenseService.Status(),message=error??"Registration successful."});
  }

  void RemoveLicense(){
    if(!LicenseService.IsRegistered()){
      Reply(new{type="license-status",data=LicenseService.Status(),message="There is no active license to remove."});
      return;
    }
    // Asks for confirmation, defaulting to No, before the receipt is replaced.
    if(MessageBox.Show(this,
         "Remove the active software license? The software will become expired. No new trial will be started. Your projects will not be deleted, but all future printed or exported forms will be marked DEMO until you register again.",
         "Remove License",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
    var removed=LicenseService.RemoveLicense();
    Reply(new{type="license-status",data=LicenseService.Status(),message=removed?"License removed. Software is expired.":"There is no active license to remove."});
  }

  /// <summary>
  /// Uses the page's suggested name only if it is non-empty and free of invalid file name
  /// characters.
  /// </summary>
  static string SuggestFile(JsonElement el,string fallback){
    var name=el.TryGetProperty("name",out var n)?(n.GetString()??""):"";
    return name.Length>0&&name.IndexOfAny(Path.GetInvalidFileNameChars())<0?name:fallback;
  }

  void Save(JsonElement msg){
    if(!msg.TryGetProperty("content",out var c)||c.ValueKind!=JsonValueKind.String)throw new InvalidDataException("Missing project data.");
    var content=c.GetString()??"";
    // Content is validated before the dialog opens: it must be at most 25,000,000 characters,
    // parse as JSON, carry the expected format marker and match a single-use identity.
    if(content.Length>25_000_000)throw new InvalidDataException("Project exceeds the supported size limit.");
    using var check=JsonDocument.Parse(content);
    if(!check.RootElement.TryGetProperty("format",out var f)||f.GetString()!="LANRERIA-3520-3520A")
      throw new InvalidDataException("This is not a supported project.");
    if(LicenseService.IsSingle()&&!LicenseService.CanUse(check.RootElement))
      throw new InvalidDataException("This project does not match the registered single-use filing identity.");
    using var dlg=new SaveFileDialog{Title="Save Foreign Trust Project",FileName=SuggestFile(msg,"ForeignTrust-3520-3520A.json"),Filter="Foreign Trust project (*.json)|*.json|All files (*.*)|*.*",DefaultExt="json",AddExtension=true,OverwritePrompt=true};
    if(dlg.ShowDialog(this)!=DialogResult.OK)return;
    // The temporary file is created in the chosen folder so the move replaces the target in one
    // step.
    var temp=Path.Combine(Path.GetDirectoryName(dlg.FileName)!,"."+Guid.NewGuid().ToString("N")+".tmp");
    try{File.WriteAllText(temp,content,new UTF8Encoding(false));File.Move(temp,dlg.FileName,overwrite:true);}
    finally{if(File.Exists(temp))File.Delete(temp);}
    Reply(new{type="saved",name=Path.GetFileName(dlg.FileName)});
  }
  void Open(){
    using var dlg=new OpenFileDialog{Title="Open Foreign Trust Project",Filter="Foreign Trust project (*.json)|*.json|All files (*.*)|*.*",CheckFileExists=true};
    if(dlg.ShowDialog(this)!=DialogResult.OK)return;
    // Unlike Save, this limit is on file length in bytes. The content is returned to the page
    // unchanged.
    var fi=new FileInfo(dlg.FileName);if(fi.Length>25_000_000)throw new InvalidDataException("Project file is too large.");
    var content=File.ReadAllText(dlg.FileName,Encoding.UTF8);
    using var doc=JsonDocument.Parse(content);
    if(LicenseService.IsSingle()&&!LicenseService.CanUse(doc.RootElement))
      throw new InvalidDataException("This project does not match the registered single-use filing identity.");
    Reply(new{type="opened",name=Path.GetFileName(dlg.FileName),content});
  }
  async Task Pdf(JsonElement root){
    // Whether the license covers this project decides the DEMO prefix and watermark.
    var registered=LicenseService.CanUse(root.GetProperty("project"));
    var sample=root.GetProperty("project").TryGetProperty("sampleData",out var s)&&s.ValueKind==JsonValueKind.True;
    using var dlg=new SaveFileDialog{Title="Export Working Papers to PDF",FileName=(registered?"":"DEMO-")+(sample?"SAMPLE-":"")+"ForeignTrust-WorkingPapers.pdf",Filter="PDF (*.pdf)|*.pdf",DefaultExt="pdf",AddExtension=true,OverwritePrompt=true};
    if(dlg.ShowDialog(this)!=DialogResult.OK)return;
    var settings=browser.CoreWebView2.Environment.CreatePrintSettings();
    // US letter, 8.5 × 11 inches, with 0.45-inch margins on every side.
    settings.Orientation=CoreWebView2PrintOrientation.Portrait;settings.PageWidth=8.5;settings.PageHeight=11.0;
    settings.MarginTop=.45;settings.MarginBottom=.45;settings.MarginLeft=.45;settings.MarginRight=.45;
    settings.ShouldPrintBackgrounds=true;settings.ShouldPrintHeaderAndFooter=false;
    var temp=Path.Combine(Path.GetDirectoryName(dlg.FileName)!,"."+Guid.NewGuid().ToString("N")+".pdf");
    try{
      if(!await browser.CoreWebView2.PrintToPdfAsync(temp,settings))throw new IOException("The PDF printer did not complete. Retry the export.");
      // Watermarked in place on the temporary file, so the chosen file appears only in its final
      // form.
      if(!registered||sample)PdfDemoWatermark.ApplyToFile(temp,demo:!registered,sample);
      File.Move(temp,dlg.FileName,overwrite:true);
    }finally{if(File.Exists(temp))File.Delete(temp);}
    Reply(new{type="pdf-saved"});
  }
  void ExportOfficial(JsonElement root){
    if(!root.TryGetProperty("plan",out var plan))throw new InvalidDataException("No PDF export plan was received.");
    var projectSample=root.GetProperty("project").TryGetProperty("sampleData",out var projectSampleValue)&&
      projectSampleValue.ValueKind==JsonValueKind.True;
    var samplePlan=plan.TryGetProperty("sampleData",out var planSample)&&
      planSample.ValueKind==JsonValueKind.True;
    // Rejects an export plan whose sample flag differs from the project's.
    if(projectSample!=samplePlan)throw new InvalidDataException("Export does not match the project's sample status. Retry the export.");
    if(plan.GetProperty("docs").GetArrayLength()<1)throw new InvalidDataException("Select at least one form for printing.");
    using var folderDialog=new FolderBrowserDialog{
      Description="Choose a folder for your IRS-layout Form 3520 / 3520-A PDFs and review notes",
      UseDescriptionForTitle=true,ShowNewFolderButton=true};
    if(folderDialog.ShowDialog(this)!=DialogResult.OK)return;
    var selectedFolder=folderDialog.SelectedPath;
    // Full rights require the plan's identity and period boxes to match under a single-use
    // license; otherwise the files are written as DEMO.
    var registered=LicenseService.CanExportOfficial(root.GetProperty("project"),plan);
    // Predicts output names with Export's prefix order and GetFileName stripping, so a single
    // prompt covers every file that would be overwritten.
    var existingOutputs=plan.GetProperty("docs").EnumerateArray()
      .Select(doc=>Path.Combine(selectedFolder,(registered?"":"DEMO-")+(samplePlan?"SAMPLE-":"")+Path.GetFileName(doc.GetProperty("filename").GetString()??"Form.pdf")))
      .Where(File.Exists).ToList();
    var reviewPath=Path.Combine(selectedFolder,OfficialFormsExporter.ReviewNotesName(plan,registered));
    if(File.Exists(reviewPath))existingOutputs.Add(reviewPath);
    if(existingOutputs.Count>0&&MessageBox.Show(this,
      "The selected folder already contains a return PDF or review notes with this tax year. Overwrite the matching files? Choose No to export to a different folder.",
      "Confirm overwrite",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
    var recordedFiles=OfficialFormsExporter.Export(plan,selectedFolder,registered);
    // Replies before opening the PDF, so the page learns of success even if the viewer fails to
    // start.
    Reply(new{type="official-pdf-saved",files=recordedFiles.Select(Path.GetFileName).ToArray(),folder=selectedFolder});
    var firstPdf=recordedFiles.FirstOrDefault(x=>x.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase));
    if(firstPdf!=null){
      try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo{FileName=firstPdf,UseShellExecute=true});}
      catch{MessageBox.Show(this,"PDFs were saved successfully. Open them from the selected folder to review and print.","PDFs saved");}
    }
  }
  void OpenUrl(JsonElement root){
    if(!root.TryGetProperty("url",out var url))return;
    var value=url.GetString()??"";
    if(!Uri.TryCreate(value,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||!string.Equals(uri.Host,"www.irs.gov",StringComparison.OrdinalIgnoreCase))
      throw new InvalidOperationException("Only the official IRS website can be opened from this application.");
    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo{FileName=value,UseShellExecute=true});
  }
  /// <summary>
  /// Replies are dropped once the window is disposed or before WebView2 is initialised.
  /// </summary>
  void Reply(object payload){if(!IsDisposed&&browser.CoreWebView2!=null)browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));}
}
}
