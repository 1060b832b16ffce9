/*
 * Runs an embedded PowerShell script that reports machine checks as JSON, then sorts that report
 * into one of five status codes and either shows a window or prints a console summary. RunChecks
 * starts PowerShell, parses its output and passes it through Assess once so a malformed report
 * throws before any caller sees it. Assess, NamedPrograms and InstalledInventoryComplete then read
 * the same dictionary through Items. WebResultUrl turns an Assessment and an optional report into
 * a link whose fragment carries a length-capped JSON summary. SelfTest exercises these paths on
 * hand-built fixtures without starting PowerShell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Shared by report parsing and summary encoding; script output longer than 4,194,304
    /// characters makes Deserialize throw instead of returning a report.
    /// </summary>
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4194304 };

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Matching is exact and positional: each console mode needs exactly one argument, so any
        // other argument list falls through to the window paths.
        if (args.Length == 1 && args[0] == "--self-test") return SelfTest();
        if (args.Length == 1 && args[0] == "--verify-web-result")
        {
            try
            {
                var report = RunChecks();
                Console.WriteLine(WebResultUrl(Assess(report), DateTime.UtcNow, report));
                return 0;
            }
            catch
            {
                // Any failure, including a timeout, a non-zero script exit or a report Assess
                // rejects, prints only this fixed line and returns 1.
                Console.WriteLine("Web summary could not be generated.");
                return 1;
            }
        }
        if (args.Length == 1 && args[0] == "--verify-checks")
        {
            try
            {
                var report = RunChecks();
                var summary = Assess(report);
                // The literal "schema valid: yes" holds because reaching this line means both
                // RunChecks' internal Assess call and this one returned without throwing.
                Console.WriteLine("Checks completed: " + summary.Completed + "/" + summary.Total + "; status: " + summary.Code + "; schema valid: yes");
                // Rows are counted here but their names are never written to the console.
                var programs = NamedPrograms(report);
                int installed = programs.FindAll(delegate(ProgramRow r) { return r.Installed; }).Count;
                Console.WriteLine("Named entries: " + programs.Count + "; installed-program rows: " + installed + "; display schema valid: yes. Names kept local.");
                return 0;
            }
            catch (Exception)
            {
                Console.WriteLine("Check execution failed; no machine details emitted.");
                return 1;
            }
        }
        // Visual styles must be set before the first form is created, so this comes after the
        // console modes and before both window paths.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (args.Length == 2 && args[0] == "--render-preview")
        {
            // The form is disposed as soon as RenderSample returns; no message loop is started in
            // this mode.
            using (var form = new CheckForm()) form.RenderSample(args[1]);
            return 0;
        }
        Application.Run(new CheckForm());
        return 0;
    }

    /// <summary>
    /// Accepts a field holding either an object[] or an ArrayList and returns an array in both
    /// cases; a missing key, a null value or any other type throws InvalidDataException.
    /// </summary>
    internal static object[] Items(Dictionary<string, object> report, string key)
    {
        object value;
        if (!report.TryGetValue(key, out value)) throw new InvalidDataException("Missing report field");
        object[] array = value as object[];
        if (array != null) return array;
        ArrayList list = value as ArrayList;
        if (list != null) return list.ToArray();
        throw new InvalidDataException("Invalid report field");
    }

    /// <summary>
    /// Picks the status by strict precedence: an active threat with Severity 3 or more gives
    /// priority1, any other active threat gives security-review, any indicator gives remote-review,
    /// an unfinished scan gives incomplete, and otherwise no-indicators. All check and threat rows
    /// are validated before any result is chosen, so a bad row throws even when an earlier rule
    /// would decide. Example: 8 of 9 checks done, one indicator, no threats gives remote-review
    /// with the unfinished sentence appended.
    /// </summary>
    internal static Assessment Assess(Dictionary<string, object> report)
    {
        object[] checks = Items(report, "Checks"), indicators = Items(report, "Indicators"), threats = Items(report, "Threats");
        int completed = 0; bool active = false, p1 = false;
        foreach (object o in checks)
        {
            var row = o as Dictionary<string, object>;
            // Completed must be a real bool; a string or number in that field throws.
            if (row == null || !row.ContainsKey("Completed") || !(row["Completed"] is bool)) throw new InvalidDataException();
            if ((bool)row["Completed"]) completed++;
        }
        foreach (object o in threats)
        {
            var row = o as Dictionary<string, object>;
            // Severity only has to be present here; it is converted only for active rows, so an
            // inactive row with an unconvertible Severity still passes.
            if (row == null || !row.ContainsKey("Active") || !(row["Active"] is bool) || !row.ContainsKey("Severity")) throw new InvalidDataException();
            if ((bool)row["Active"])
            {
                active = true;
                // The self-test expects severity 2 to give security-review and 3, 4 and 5 to give
                // priority1.
                if (Convert.ToInt32(row["Severity"]) >= 3) p1 = true;
            }
        }
        // Complete only when exactly nine rows exist and all are done, so an empty Checks list
        // counts as incomplete rather than as nothing left to do.
        bool incompleteScan = checks.Length != 9 || completed != checks.Length;
        // This suffix is added only to the three higher statuses; the incomplete status has its
        // own wording, and no-indicators cannot be reached while the scan is incomplete.
        string unfinished = incompleteScan
            ? " Some checks could not be completed; further assessment is needed." : "";
        // Total is taken from the number of rows, not the fixed nine, so it is 0 for an empty
        // Checks list.
        if (p1) return new Assessment("priority1", "PRIORITY 1: Immediate review needed", "Microsoft Defender reported an active high-severity security finding. Contact Bluefield Support or your IT team promptly. This finding does not by itself prove unauthorized remote access." + unfinished, Color.FromArgb(160, 0, 0), completed, checks.Length);
        if (active) return new Assessment("security-review", "Security finding needs review", "Microsoft Defender reported an active security finding. Contact your IT team or Bluefield Support to review it. This check does not establish whether anyone accessed your data." + unfinished, Color.FromArgb(128, 72, 0), completed, checks.Length);
        if (indicators.Length > 0) return new Assessment("remote-review", "Remote-access capability detected", "Software or settings capable of remote access were detected. They may be authorized. If you do not recognize or expect remote support, treat suspected unauthorized access as a Priority 1 issue and contact us." + unfinished, Color.FromArgb(128, 72, 0), completed, checks.Length);
        if (incompleteScan) return new Assessment("incomplete", "Check incomplete", "Some security checks could not be completed. Further assessment is needed. Missing checks must not be treated as a clean result.", Color.FromArgb(82, 69, 134), completed, checks.Length);
        return new Assessment("no-indicators", "No known indicators found", "No known remote-access indicators or active Microsoft Defender threats were found in the checks completed. This does not guarantee that your computer is free of compromise. No full malware scan was performed.", Color.FromArgb(37, 84, 112), completed, checks.Length);
    }

    /// <summary>
    /// Reads the script from the Checks.ps1 manifest resource, runs it under the system PowerShell
    /// and returns the parsed JSON only after Assess accepts it. Failures surface as exceptions:
    /// TimeoutException after 90 seconds, InvalidDataException on a non-zero exit code or blank
    /// output, or whatever deserialization or Assess throws.
    /// </summary>
    internal static Dictionary<string, object> RunChecks()
    {
        string script;
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Checks.ps1"))
        using (var reader = new StreamReader(stream, Encoding.UTF8)) script = reader.ReadToEnd();
        // An absolute path under the system folder keeps the PATH search out of choosing which
        // executable runs.
        string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
        var psi = new ProcessStartInfo(powershell)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        // The prefix makes PowerShell write UTF-8 without a byte-order mark, matching
        // StandardOutputEncoding, so non-ASCII program names survive.
        script = "[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false)\n" + script;
        // -EncodedCommand expects base64 of UTF-16LE text, hence Encoding.Unicode; the script
        // therefore needs no command-line quoting.
        psi.Arguments = "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        using (Process process = Process.Start(psi))
        {
            // Both pipes are drained asynchronously before the wait, since a child that fills an
            // unread pipe buffer blocks and never exits.
            Task<string> stdout = process.StandardOutput.ReadToEndAsync(), stderr = process.StandardError.ReadToEndAsync();
            // Kill can throw if the process has just exited; that is ignored and the timeout is
            // still reported.
            if (!process.WaitForExit(90000)) { try { process.Kill(); } catch { } throw new TimeoutException(); }
            // The exit can be observed before the readers reach end of stream, so both tasks are
            // awaited before stdout is used; stderr is read only so its pipe never fills.
            Task.WaitAll(stdout, stderr);
            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(stdout.Result)) throw new InvalidDataException();
            var result = Json.Deserialize<Dictionary<string, object>>(stdout.Result.Trim());
            // The result is discarded; the call is made only so an invalid report throws here.
            Assess(result);
            return result;
        }
    }

    /// <summary>
    /// Builds a nine-key summary and returns it as a URL with the encoded JSON in the fragment.
    /// Named rows are added one at a time and the summary is re-encoded after each, so the list
    /// stops at 20 entries or before the URL passes 1900 characters, while programCount still
    /// reports every row. Without a report the list is empty and inventory completeness falls back
    /// to whether all nine checks completed.
    /// </summary>
    internal static string WebResultUrl(Assessment assessment, DateTime checkedAt, Dictionary<string, object> report = null)
    {
        var codes = new[] { "priority1", "security-review", "remote-review", "incomplete", "no-indicators" };
        // Rejects an unknown code, a Completed count outside 0 to 9, or no-indicators claimed with
        // fewer than nine checks done.
        if (Array.IndexOf(codes, assessment.Code) < 0 || assessment.Completed < 0 || assessment.Completed > 9 || (assessment.Code == "no-indicators" && assessment.Completed != 9)) throw new InvalidDataException();
        var programs = report == null ? new List<ProgramRow>() : NamedPrograms(report);
        // A no-indicators status with named rows is contradictory and throws, as does a list of
        // more than 50,000 rows.
        if (programs.Count > 50000 || (assessment.Code == "no-indicators" && programs.Count > 0)) throw new InvalidDataException();
        var named = new List<object>();
        // The summary holds a reference to named, so rows added in the loop appear in every later
        // encoding of it.
        var summary = new Dictionary<string, object> { { "v", 2 }, { "status", assessment.Code }, { "completed", assessment.Completed }, { "total", 9 }, { "checkedAt", checkedAt.ToUniversalTime().ToString("o") }, { "version", "1.4.0" }, { "programs", named }, { "programCount", programs.Count }, { "installedInventoryComplete", report == null ? assessment.Completed == 9 : InstalledInventoryComplete(report) } };
        // Each row is written as [name, source index, state index] using positions in these two
        // arrays; for example a running service becomes [name, 2, 2], so reordering them changes
        // what encoded numbers mean.
        var allowed = new[] { "Installed programs", "Running process", "Background service", "Startup", "Scheduled task", "Windows setting", "Windows group", "Other indicator" };
        var labels = new[] { "Listed as installed", "Running now", "Service running", "Service configured", "Startup entry", "Task configured", "Feature enabled", "Group members configured", "Needs review" };
        foreach (ProgramRow row in programs)
        {
            if (named.Count >= 20) break;
            int source = Array.IndexOf(allowed, row.Source), state = Array.IndexOf(labels, row.State);
            // Any source or state that is not in these arrays throws instead of being written.
            if (source < 0 || state < 0) throw new InvalidDataException();
            named.Add(new object[] { row.Name, source, state });
            // The length check covers the whole URL, prefix included; the row that crosses 1900 is
            // removed and the loop ends, even if a later, shorter name would have fit.
            if (EncodeWebSummary(summary).Length > 1900) { named.RemoveAt(named.Count - 1); break; }
        }
        return EncodeWebSummary(summary);
    }

    /// <summary>
    /// Produces base64url without padding: '+' becomes '-', '/' becomes '_' and trailing '=' is
    /// removed; the self-test undoes this by swapping back and padding to a multiple of four.
    /// </summary>
    private static string EncodeWebSummary(Dictionary<string, object> summary)
    {
        string data = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(summary))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Browsers do not send the fragment after '#' to the server, so the encoded summary stays
        // out of the HTTP request.
        return "https://www.bluefield-support.example/?solvenix-result=1#solvenix-check=" + data;
    }

    /// <summary>
    /// Null or blank input gets a fixed placeholder. Control characters become spaces before
    /// trimming, so "Remote\nTask" becomes "Remote Task". Longer results are cut to 200 characters
    /// plus "...", so a 201-character name becomes 203 characters.
    /// </summary>
    internal static string DisplayName(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "Unnamed remote-access indicator";
        var builder = new StringBuilder();
        foreach (char c in text) builder.Append(char.IsControl(c) ? ' ' : c);
        string clean = builder.ToString().Trim();
        return clean.Length > 200 ? clean.Substring(0, 200) + "..." : clean;
    }

    /// <summary>
    /// Maps each indicator's Check value to a source and state pair, keeps the first row for each
    /// case-insensitive name, source and state combination, and sorts installed rows first, then by
    /// name and source. Only ProgramName, Check and ProgramState are read, so other fields such as
    /// Evidence never reach a row.
    /// </summary>
    internal static List<ProgramRow> NamedPrograms(Dictionary<string, object> report)
    {
        var programs = new List<ProgramRow>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (object o in Items(report, "Indicators"))
        {
            var indicator = o as Dictionary<string, object>;
            if (indicator == null || !indicator.ContainsKey("Check")) throw new InvalidDataException();
            string check = Convert.ToString(indicator["Check"]), source, state;
            switch (check)
            {
                case "Installed software": source = "Installed programs"; state = "Listed as installed"; break;
                case "Running processes": source = "Running process"; state = "Running now"; break;
                // Services default to configured and become running only when ProgramState is
                // exactly "Service running".
                case "Background services": source = "Background service"; state = "Service configured"; if (indicator.ContainsKey("ProgramState") && Convert.ToString(indicator["ProgramState"]) == "Service running") state = "Service running"; break;
                case "Registry startup entries":
                case "Startup folders": source = "Startup"; state = "Startup entry"; break;
                case "Scheduled tasks": source = "Scheduled task"; state = "Task configured"; break;
                case "Windows Remote Desktop settings": source = "Windows setting"; state = "Feature enabled"; break;
                case "Windows Remote Desktop account membership": source = "Windows group"; state = "Group members configured"; break;
                // An unrecognized check still yields a row rather than throwing.
                default: source = "Other indicator"; state = "Needs review"; break;
            }
            string name = DisplayName(indicator.ContainsKey("ProgramName") ? Convert.ToString(indicator["ProgramName"]) : "");
            // DisplayName turns control characters into spaces, so the unit separator used as a
            // delimiter cannot occur inside a name and two different triples cannot form the same
            // key.
            string key = name + "\u001f" + source + "\u001f" + state;
            // The first spelling seen wins, so "TeamViewer" followed by "teamviewer" keeps the
            // first.
            if (seen.Add(key)) programs.Add(new ProgramRow(name, source, state, check == "Installed software"));
        }
        programs.Sort(delegate(ProgramRow a, ProgramRow b)
        {
            // Comparing b to a puts Installed true before false.
            int result = b.Installed.CompareTo(a.Installed);
            if (result != 0) return result;
            // Rows that differ only in state, such as one service listed as both configured and
            // running, compare equal and stay in whatever order the sort leaves them.
            result = StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
            return result == 0 ? StringComparer.OrdinalIgnoreCase.Compare(a.Source, b.Source) : result;
        });
        return programs;
    }

    /// <summary>
    /// Returns the Completed flag of the first check with this exact name. A missing row, a missing
    /// flag or a non-bool value gives false, and rows that are not dictionaries are skipped rather
    /// than rejected as in Assess.
    /// </summary>
    internal static bool InstalledInventoryComplete(Dictionary<string, object> report)
    {
        foreach (object o in Items(report, "Checks"))
        {
            var check = o as Dictionary<string, object>;
            if (check != null && check.ContainsKey("Name") && Convert.ToString(check["Name"]) == "Installed software (machine and current user)")
                return check.ContainsKey("Completed") && check["Completed"] is bool && (bool)check["Completed"];
        }
        return false;
    }

    /// <summary>
    /// Builds nine check rows with the first `complete` marked done, one optional indicator
    /// carrying only an Evidence field, and a single active threat when severity is above zero.
    /// </summary>
    private static Dictionary<string, object> Fixture(int complete, bool indicator, int severity)
    {
        var checks = new List<object>();
        for (int i = 0; i < 9; i++) checks.Add(new Dictionary<string, object> { { "Completed", i < complete } });
        return new Dictionary<string, object> {
            { "Checks", checks.ToArray() },
            { "Indicators", indicator ? new object[] { new Dictionary<string, object> { { "Evidence", "Authorized support" } } } : new object[0] },
            { "Threats", severity > 0 ? new object[] { new Dictionary<string, object> { { "Active", true }, { "Severity", severity } } } : new object[0] }
        };
    }

    /// <summary>
    /// Checks the status table, the shape and limits of the web summary, and the naming and
    /// deduplication rules. Any unmet expectation or unexpected exception reaches the one outer
    /// catch, which prints FAIL and returns 1.
    /// </summary>
    private static int SelfTest()
    {
        try
        {
            if (Assess(Fixture(9, false, 0)).Code != "no-indicators") throw new Exception();
            if (Assess(Fixture(8, false, 0)).Code != "incomplete") throw new Exception();
            if (Assess(Fixture(9, true, 0)).Code != "remote-review") throw new Exception();
            if (Assess(Fixture(8, true, 0)).Code != "remote-review") throw new Exception();
            if (Assess(Fixture(9, false, 2)).Code != "security-review") throw new Exception();
            // An active severity-4 threat outranks both the indicator and the unfinished scan.
            if (Assess(Fixture(8, true, 4)).Code != "priority1") throw new Exception();
            if (Assess(Fixture(9, false, 3)).Code != "priority1") throw new Exception();
            if (Assess(Fixture(9, false, 5)).Code != "priority1") throw new Exception();
            var emptyChecks = Fixture(9, false, 0);
            emptyChecks["Checks"] = new object[0];
            if (Assess(emptyChecks).Code != "incomplete") throw new Exception();
            var inactiveThreat = Fixture(9, false, 0);
            inactiveThreat["Threats"] = new object[] { new Dictionary<string, object> { { "Active", false }, { "Severity", 5 } } };
            // Inactive threats are ignored regardless of severity.
            if (Assess(inactiveThreat).Code != "no-indicators") throw new Exception();
            var missingChecks = Fixture(9, false, 0);
            missingChecks.Remove("Checks");
            bool rejected = false;
            try { Assess(missingChecks); }
            catch (InvalidDataException) { rejected = true; }
            if (!rejected) throw new Exception();
            string url = WebResultUrl(Assess(Fixture(8, true, 0)), DateTime.UtcNow);
            // Adding 16 skips the fragment marker that was searched for, leaving only the encoded
            // data.
            string encoded = url.Substring(url.IndexOf("#solvenix-check=") + 16).Replace('-', '+').Replace('_', '/');
            // (length + 3) / 4 * 4 rounds up to a multiple of four; a length of 10 becomes 12 with
            // two '=' added.
            encoded = encoded.PadRight((encoded.Length + 3) / 4 * 4, '=');
            var message = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(encoded)));
            // The summary must have exactly its nine keys and no raw report fields.
            if (message.Count != 9 || (string)message["status"] != "remote-review" || message.ContainsKey("Indicators") || message.ContainsKey("Evidence") || message.ContainsKey("Threats")) throw new Exception();
            bool badHandoff = false;
            // An Assessment built directly as no-indicators with only 8 of 9 checks done must be
            // refused.
            try { WebResultUrl(new Assessment("no-indicators", "", "", Color.Black, 8, 9), DateTime.UtcNow); }
            catch (InvalidDataException) { badHandoff = true; }
            if (!badHandoff) throw new Exception();
            var named = Fixture(9, false, 0);
            named["Indicators"] = new object[] {
                new Dictionary<string,object>{{"Check","Installed software"},{"ProgramName","TeamViewer"},{"Evidence","TeamViewer | USER_PRIVATE_PATH"}},
                new Dictionary<string,object>{{"Check","Installed software"},{"ProgramName","teamviewer"}},
                new Dictionary<string,object>{{"Check","Running processes"},{"ProgramName","AnyDesk"}},
                new Dictionary<string,object>{{"Check","Background services"},{"ProgramName","Splashtop Remote Service"},{"ProgramState","Service running"}},
                new Dictionary<string,object>{{"Check","Scheduled tasks"},{"ProgramName","Remote\nTask"}},
                new Dictionary<string,object>{{"Check","Windows Remote Desktop settings"},{"ProgramName","Windows Remote Desktop"}}
            };
            var entries = NamedPrograms(named);
            // Six indicators give five rows because the two case variants of one installed name
            // merge, and that installed row sorts first.
            if (entries.Count != 5 || entries[0].Name != "TeamViewer" || entries.FindAll(delegate(ProgramRow r) { return r.Installed; }).Count != 1) throw new Exception();
            if (!entries.Exists(delegate(ProgramRow r) { return r.Name == "AnyDesk" && r.State == "Running now" && !r.Installed; })) throw new Exception();
            if (!entries.Exists(delegate(ProgramRow r) { return r.Name == "Splashtop Remote Service" && r.State == "Service running" && !r.Installed; })) throw new Exception();
            if (!entries.Exists(delegate(ProgramRow r) { return r.Name == "Remote Task" && !r.Installed; })) throw new Exception();
            if (!entries.Exists(delegate(ProgramRow r) { return r.Name == "Windows Remote Desktop" && r.State == "Feature enabled" && !r.Installed; })) throw new Exception();
            if (entries.Exists(delegate(ProgramRow r) { return r.Name.Contains("USER_PRIVATE_PATH"); })) throw new Exception();
            if (DisplayName(new string('x', 201)).Length != 203) throw new Exception();
            named["Checks"] = new object[] { new Dictionary<string,object>{{"Name","Installed software (machine and current user)"},{"Completed",false}} };
            if (InstalledInventoryComplete(named)) throw new Exception();
            ((Dictionary<string,object>)Items(named, "Checks")[0])["Completed"] = true;
            if (!InstalledInventoryComplete(named)) throw new Exception();
            // Eight completed checks with an indicator give remote-review, which is allowed to
            // carry named rows.
            string namedUrl = WebResultUrl(Assess(Fixture(8, true, 0)), DateTime.UtcNow, named);
            string namedData = namedUrl.Substring(namedUrl.IndexOf("#solvenix-check=") + 16).Replace('-', '+').Replace('_', '/');
            namedData = namedData.PadRight((namedData.Length + 3) / 4 * 4, '=');
            string namedJson = Encoding.UTF8.GetString(Convert.FromBase64String(namedData));
            if (!namedJson.Contains("TeamViewer") || namedJson.Contains("USER_PRIVATE_PATH") || namedJson.Contains("Evidence") || namedUrl.Length > 1900) throw new Exception();
            var manyPrograms = new List<object>();
            // Eighty names of about 190 characters each make the URL cap stop the list well before
            // 20 entries.
            for (int i = 0; i < 80; i++) manyPrograms.Add(new Dictionary<string,object>{{"Check","Installed software"},{"ProgramName","TeamViewer " + i + " " + new string('x', 180)}});
            named["Indicators"] = manyPrograms.ToArray();
            string boundedUrl = WebResultUrl(Assess(Fixture(8, true, 0)), DateTime.UtcNow, named);
            if (boundedUrl.Length > 1900) throw new Exception();
            string boundedData = boundedUrl.Substring(boundedUrl.IndexOf("#solvenix-check=") + 16).Replace('-', '+').Replace('_', '/');
            boundedData = boundedData.PadRight((boundedData.Length + 3) / 4 * 4, '=');
            var boundedMessage = Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Convert.FromBase64String(boundedData)));
            // programCount must stay 80 even though fewer entries fit in the programs array.
            if (Convert.ToInt32(boundedMessage["programCount"]) != 80 || Items(boundedMessage, "programs").Length >= 80) throw new Exception();
            Console.WriteLine("PASS: classification, named inventory, popup field allowlist, raw-evidence exclusion, URL limits, and honest partial-list counts.");
            return 0;
        }
        catch { Console.WriteLine("FAIL: classification check"); return 1; }
    }
}

/// <summary>
/// Holds one classification result; Completed counts finished check rows and Total counts all rows
/// seen, while WebResultUrl checks Code and Completed against its fixed values.
/// </summary>
internal sealed class Assessment
{
    internal string Code, Heading, Text;
    internal Color Color;
    internal int Completed, Total;
    internal Assessment(string code, string heading, string text, Color color, int completed, int total) { Code=code; Heading=heading; Text=text; Color=color; Completed=completed; Total=total; }
}

/// <summary>
/// One deduplicated name row; Source and State must be among the strings WebResultUrl can encode,
/// and Installed marks rows from the installed-software check and drives the sort order.
/// </summary>
internal sealed class ProgramRow
{
    internal string Name, Source, State;
    internal bool Installed;
    internal ProgramRow(string name, string source, string state, bool installed) { Name = name; Source = source; State = state; Installed = installed; }
}
