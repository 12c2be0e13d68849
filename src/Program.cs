using ForeignTrust.Reporting;
using Microsoft.Win32;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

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
        static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ForeignTrust3520");
        static readonly string LicensePath = Path.Combine(DataDir, "license-v14.json");
        static readonly string FallbackMachineIdPath = Path.Combine(DataDir, "installation.id");
        internal static readonly string[] IdentityFields = { "fName", "fTin", "fSpouseTin",
            "fTrust", "fTrustEin", "aTrust", "aEin" };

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

        static string UserId() => (BitConverter.ToUInt32(SHA256.HashData(
            Encoding.UTF8.GetBytes("FORM3520A:" + MachineId().Trim().ToUpperInvariant())), 0) % 1000000
            ).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);

        internal static string Digits(string id) => string.Concat(new[]
        {
            (int.Parse(id.Substring(4, 2)) + 11) % 100,
            (int.Parse(id.Substring(2, 2)) + 13) % 100,
            (int.Parse(id.Substring(0, 2)) + 17) % 100
        }.Select(n => n.ToString("D2", CultureInfo.InvariantCulture)));

        static bool Verify(string id, string code) =>
            code.Length == 9 &&
            (code.StartsWith("LFS", StringComparison.Ordinal) || code.StartsWith("LFX", StringComparison.Ordinal)) &&
            code.Substring(3) == Digits(id);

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

        static Receipt? StoredReceipt()
        {
            Receipt? r = ReadReceipt();
            if (r == null || r.RemovedAt != null || string.IsNullOrEmpty(r.Passcode)) return null;
            if (!Verify(r.UserId, r.Passcode)) return null;
            if (!r.Passcode.StartsWith("LFX") &&
                (r.Identity == null || !IdentityFields.Append("taxYear").All(r.Identity.ContainsKey))) return null;
            return r;
        }

        internal static bool IsExpired() => ReadReceipt()?.RemovedAt != null;

        internal static bool RemoveLicense()
        {
            Receipt? r = StoredReceipt();
            if (r == null) return false;
            WriteReceipt(new Receipt { UserId = r.UserId, RemovedAt = DateTime.UtcNow });
            return true;
        }

        static void WriteReceipt(Receipt receipt)
        {
            Directory.CreateDirectory(DataDir);
            string temp = LicensePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(receipt), new UTF8Encoding(false));
                File.Move(temp, LicensePath, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        static string Read(JsonElement obj, string key)
        {
            if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(key, out JsonElement value) ||
                value.ValueKind != JsonValueKind.String) return "";
            return (value.GetString() ?? "").Trim();
        }

        static Dictionary<string, string> Identity(JsonElement project)
        {
            JsonElement fields = project.GetProperty("fields");
            Dictionary<string, string> identity = IdentityFields.ToDictionary(k => k, k => Read(fields, k));
            identity["taxYear"] = Read(project, "taxYear");
            return identity;
        }

        static string Normalize(string s) =>
            string.Join(" ", s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

        static bool Same(Dictionary<string, string> a, Dictionary<string, string> b) =>
            a.All(kv => b.TryGetValue(kv.Key, out string? other) && Normalize(kv.Value) == Normalize(other));

        static bool Sample(JsonElement project) =>
            project.TryGetProperty("sampleData", out JsonElement sample) && sample.ValueKind == JsonValueKind.True;

        internal static bool IsRegistered() => StoredReceipt() != null;

        internal static bool CanUse(JsonElement project)
        {
            Receipt? r = StoredReceipt();
            if (r == null) return false;
            if (r.Passcode.StartsWith("LFX")) return true;
            return !Sample(project) && Same(r.Identity!, Identity(project));
        }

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
                JsonElement[] firstPages = doc.GetProperty("pages").EnumerateArray()
                    .Where(p => p.GetProperty("templatePage").GetInt32() == 0).ToArray();
                if (firstPages.Length != 1) return false;
                JsonElement fields = firstPages[0].GetProperty("fields");
                foreach (KeyValuePair<string, string> box in boxes)
                {
                    string value = fields.TryGetProperty(box.Key, out JsonElement element) ? Read(element, "value") : "";
                    if (Normalize(value) != Normalize(identity[box.Value])) return false;
                }
                if (!MatchesPeriod(project, fields, form, identity["taxYear"])) return false;
            }
            return true;
        }

        internal static bool MatchesPeriod(JsonElement project, JsonElement boxes, string form, string year)
        {
            if (year != "2025" && year != "2026") return false;
            JsonElement fields = project.GetProperty("fields");
            bool filer = form == "3520";
            string Box(int n)
            {
                string name = "f1_" + n.ToString(filer ? "0" : "00", CultureInfo.InvariantCulture) + "[0]";
                return boxes.TryGetProperty(name, out JsonElement box) ? Read(box, "value") : "";
            }
            string begin = Read(fields, filer ? "fYearBegin" : "aYearBegin");
            string end = Read(fields, filer ? "fYearEnd" : "aYearEnd");
            bool fiscal = filer
                ? Read(fields, "fPeriod") == "fiscal"
                : (begin.Length != 0 || end.Length != 0) && (begin != year + "-01-01" || end != year + "-12-31");
            if (!fiscal)
                return Box(1) == year.Substring(2) && Enumerable.Range(2, 4).All(n => Box(n) == "");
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

        internal static string? Activate(string code, JsonElement project, bool confirmed)
        {
            string id = UserId();
            code = (code ?? "").Trim().ToUpperInvariant();
            if (!Verify(id, code)) return "Invalid registration passcode for this installation.";
            Receipt? existing = StoredReceipt();
            bool single = code.StartsWith("LFS");
            if (existing?.Passcode.StartsWith("LFX") == true) return "A full-use license is already active.";
            Dictionary<string, string>? identity = null;
            if (single)
            {
                if (!confirmed) return "Confirm the filing identity before registering a single-use license.";
                if (Sample(project)) return "Remove fictional sample data before registration.";
                identity = Identity(project);
                string year = identity["taxYear"];
                if (year != "2025" && year != "2026") return "Select a supported tax year.";
                if (identity["fName"].Length == 0 && identity["aTrust"].Length == 0 && identity["fTrust"].Length == 0)
                    return "Enter the filer name or foreign trust name before registration.";
                if (identity["fTin"].Length > 0 && identity["fName"].Length == 0 ||
                    identity["fTrustEin"].Length > 0 && identity["fTrust"].Length == 0 ||
                    identity["aEin"].Length > 0 && identity["aTrust"].Length == 0)
                    return "Enter the corresponding filer or trust name for each identification number.";
                if (identity["fTrust"].Length > 0 && identity["aTrust"].Length > 0 &&
                    Normalize(identity["fTrust"]) != Normalize(identity["aTrust"]))
                    return "Single-use registration requires the same trust name on both forms.";
                if (identity["fTrustEin"].Length > 0 && identity["aEin"].Length > 0 &&
                    identity["fTrustEin"].Replace("-", "").Replace(" ", "") != identity["aEin"].Replace("-", "").Replace(" ", ""))
                    return "Single-use registration requires the same trust EIN on both forms.";
                if (existing != null && !Same(existing.Identity!, identity))
                    return "This single-use license is already locked to another filing identity.";
                if (existing != null) return null;
            }
            WriteReceipt(new Receipt { UserId = id, Passcode = code, ActivatedAt = DateTime.UtcNow, Identity = identity });
            return null;
        }

        sealed class Receipt
        {
            public DateTime ActivatedAt { get; set; }
            public DateTime? RemovedAt { get; set; }
            public Dictionary<string, string>? Identity { get; set; }
            public string UserId { get; set; } = "";
            public string Passcode { get; set; } = "";
        }
    }
}
