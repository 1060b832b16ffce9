/*
 * A consent-gated desktop window that runs Program.RunChecks off the UI thread, turns its result
 * dictionary into a heading and text with Program.Assess, and lists the named matches in a grid.
 * Scan sets three fields: the raw report, the assessment and the check time. SaveReport and
 * OpenWebResult read those fields, so both do nothing until a run has set them. RenderSample fills
 * the same grid from a hand-built dictionary and draws the unshown form to a PNG file.
 * AccentButton gives the run button a grey look while it is disabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class CheckForm : Form
{
    private readonly Button scan = new AccentButton();
    private readonly Button save = new Button();
    private readonly CheckBox consent = new CheckBox();
    private readonly CheckBox webReturn = new CheckBox();
    private readonly Button webResult = new Button();
    private readonly Label heading = new Label();
    private readonly Label result = new Label();
    private readonly Label progress = new Label();
    private readonly Label programCount = new Label();
    private readonly Label programNote = new Label();
    private readonly DataGridView programs = new DataGridView();
    /// <summary>
    /// Holds the dictionary from the latest run. It is cleared to null when a run starts and stays
    /// null if the checks throw, which keeps SaveReport from writing a stale or partial report.
    /// </summary>
    private Dictionary<string, object> report;
    /// <summary>
    /// Set when a run ends, whether it succeeded or failed. OpenWebResult returns early while this
    /// is null, so the web button has no effect before the first run.
    /// </summary>
    private Assessment webAssessment;
    /// <summary>
    /// UTC time taken after each run, failed ones included. It is passed with the assessment when
    /// the web result address is built.
    /// </summary>
    private DateTime lastCheckedAt;
    internal CheckForm()
    {
        Text = "SOLVENIX Remote Access Check";
        // The height is the primary screen's working area minus 80, capped at 900. For example, a
        // 1040-pixel working area gives 900 and a 768-pixel one gives 688.
        ClientSize = new Size(850, Math.Min(900, Screen.PrimaryScreen.WorkingArea.Height - 80));
        MinimumSize = new Size(650, 540);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        // A single-column table stacks controls in the order they are added, so the order of the
        // panel.Controls.Add calls below is the on-screen order from top to bottom. AutoScroll
        // lets that content grow taller than the window.
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(26),
            ColumnCount = 1,
            RowCount = 10,
            AutoScroll = true
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        Controls.Add(panel);
        AddLabel(panel, "HARBOR LANE IT LLC", 11, FontStyle.Bold, Color.FromArgb(160, 0, 0));
        AddLabel(panel, "Remote access deserves a closer look.", 22, FontStyle.Bold, Color.FromArgb(17, 31, 41));
        AddLabel(panel, "Read-only Windows checks for known remote-access indicators and available Microsoft Defender findings. Legitimate support tools can be present. Finding one does not prove someone is spying on you.", 10, FontStyle.Regular, Color.FromArgb(55, 65, 75));
        consent.Text = "I consent to read-only checks. Program names stay local; no software or settings are changed.";
        consent.AutoSize = true;
        consent.MaximumSize = new Size(680, 0);
        consent.Margin = new Padding(0, 15, 0, 12);
        // The run button follows the checkbox, so unchecking consent disables it again. Scan also
        // checks consent itself before doing anything.
        consent.CheckedChanged += (s, e) => scan.Enabled = consent.Checked;
        panel.Controls.Add(consent);
        webReturn.Text = "Show my results and program names in a popup on SOLVENIX's webpage after checks.";
        // On by default, so Scan opens the browser result after each run unless the user clears
        // this box.
        webReturn.Checked = true;
        webReturn.AutoSize = true;
        webReturn.MaximumSize = new Size(680, 0);
        webReturn.Margin = new Padding(0, 0, 0, 12);
        panel.Controls.Add(webReturn);
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0)
        };
        scan.Text = "Run checks";
        scan.AutoSize = true;
        scan.Padding = new Padding(16, 8, 16, 8);
        // Starts disabled until consent is given; AccentButton supplies the grey disabled
        // painting.
        scan.Enabled = false;
        scan.BackColor = Color.FromArgb(160, 0, 0);
        scan.ForeColor = Color.White;
        scan.FlatStyle = FlatStyle.Flat;
        scan.FlatAppearance.BorderColor = Color.FromArgb(160, 0, 0);
        scan.FlatAppearance.MouseOverBackColor = Color.FromArgb(127, 0, 0);
        scan.FlatAppearance.MouseDownBackColor = Color.FromArgb(100, 0, 0);
        // The async lambda runs Scan on the UI thread, and only RunChecks moves to a worker, so
        // Scan can update controls directly after its await.
        scan.Click += async (s, e) => await Scan();
        buttons.Controls.Add(scan);
        panel.Controls.Add(buttons);
        progress.Text = "Ready. Checks usually take less than a minute; they time out after 90 seconds.";
        progress.AutoSize = true;
        progress.Margin = new Padding(0, 12, 0, 10);
        panel.Controls.Add(progress);
        heading.Text = "Your result will appear here";
        heading.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
        heading.AutoSize = true;
        heading.MaximumSize = new Size(680, 0);
        panel.Controls.Add(heading);
        result.Text = "This is an indicator check, not a full antivirus scan or forensic investigation. It cannot prove whether someone accessed your data, and it may miss unknown or hidden threats.";
        result.AutoSize = true;
        result.MaximumSize = new Size(680, 0);
        result.Margin = new Padding(0, 8, 0, 15);
        panel.Controls.Add(result);
        programCount.Text = "Remote-access programs and entries found";
        programCount.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        programCount.AutoSize = true;
        programCount.Margin = new Padding(0, 5, 0, 8);
        panel.Controls.Add(programCount);
        programs.ReadOnly = true;
        programs.AllowUserToAddRows = false;
        programs.AllowUserToDeleteRows = false;
        programs.AllowUserToResizeRows = false;
        programs.RowHeadersVisible = false;
        programs.MultiSelect = false;
        programs.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        programs.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        programs.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        programs.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        programs.BackgroundColor = Color.White;
        programs.BorderStyle = BorderStyle.FixedSingle;
        programs.Height = 190;
        // Dock Fill lets the table size the grid, and the minimum keeps at least 180 pixels of
        // rows visible.
        programs.MinimumSize = new Size(0, 180);
        programs.Dock = DockStyle.Fill;
        programs.Margin = new Padding(0, 0, 0, 8);
        programs.AccessibleName = "Detected remote-access programs and indicators";
        programs.Columns.Add("Name", "Program / entry");
        programs.Columns.Add("Source", "Found in");
        programs.Columns.Add("Status", "Status");
        // The fill weights add up to 100, so the three columns take 45, 25 and 30 percent of the
        // grid width.
        programs.Columns[0].FillWeight = 45F;
        programs.Columns[1].FillWeight = 25F;
        programs.Columns[2].FillWeight = 30F;
        panel.Controls.Add(programs);
        programNote.Text = "Names appear here after checks. Remote-support software can be legitimate. Only rows marked 'Listed as installed' come from installed-program records; process, service, startup, task, and Windows-setting rows are additional indicators.";
        programNote.AutoSize = true;
        programNote.MaximumSize = new Size(780, 0);
        programNote.Font = new Font("Segoe UI", 9F);
        programNote.Margin = new Padding(0, 0, 0, 12);
        panel.Controls.Add(programNote);
        var footer = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0)
        };
        var contactButton = new Button { Text = "Contact SOLVENIX: 555-010-4477", AutoSize = true, Padding = new Padding(8) };
        contactButton.Click += (s, e) =>
        {
            try
            {
                // Shell execution hands the address to the default browser. If that throws, the
                // catch shows a phone number instead.
                Process.Start(new ProcessStartInfo("https://www.harborlane-it.example/contact.html") { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show("Call Harbor Lane IT at 555-010-4477.");
            }
        };
        footer.Controls.Add(contactButton);
        save.Text = "Save technician report";
        save.AutoSize = true;
        save.Padding = new Padding(8);
        // Stays disabled until a run succeeds and sets the report.
        save.Enabled = false;
        save.Click += (s, e) => SaveReport();
        footer.Controls.Add(save);
        panel.Controls.Add(footer);
        webResult.Text = "View result on SOLVENIX webpage";
        webResult.AutoSize = true;
        webResult.Padding = new Padding(8);
        webResult.Enabled = false;
        webResult.Click += (s, e) => OpenWebResult();
        panel.Controls.Add(webResult);
        AddLabel(panel, "Version 1.4.0 | Rules reviewed October 13, 2026. The popup receives names and statuses, without the detailed report. Results expire after five minutes. No quick check guarantees freedom from compromise.", 9, FontStyle.Regular, Color.FromArgb(80, 90, 100));
    }
    /// <summary>
    /// Every label is capped at 680 pixels wide with AutoSize on, so long text wraps onto more
    /// lines instead of widening the column.
    /// </summary>
    private static void AddLabel(TableLayoutPanel panel, string text, int size, FontStyle style, Color color)
    {
        panel.Controls.Add(new Label
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(680, 0),
            Font = new Font("Segoe UI", size, style),
            ForeColor = color,
            Margin = new Padding(0, 0, 0, 12)
        });
    }
    private async Task Scan()
    {
        if (!consent.Checked) return;
        // All inputs are locked and earlier results cleared before the checks start. This stops a
        // second run from overlapping the first, and stops old results from being saved or shared
        // while new checks run.
        scan.Enabled = false;
        consent.Enabled = false;
        save.Enabled = false;
        report = null;
        webResult.Enabled = false;
        webReturn.Enabled = false;
        webAssessment = null;
        programs.Rows.Clear();
        programCount.Text = "Checking remote-access programs...";
        heading.Text = "Checking this computer...";
        heading.ForeColor = Color.FromArgb(17, 31, 41);
        result.Text = "Reading known indicators and available security findings. No settings or software are changed.";
        progress.Text = "Checks in progress...";
        try
        {
            // Task.Run keeps the window responsive during the checks. The await resumes on the UI
            // thread, so the control updates that follow are allowed.
            report = await Task.Run(() => Program.RunChecks());
            Assessment assessment = Program.Assess(report);
            heading.Text = assessment.Heading;
            heading.ForeColor = assessment.Color;
            result.Text = assessment.Text;
            progress.Text = assessment.Completed + " of " + assessment.Total + " checks completed. No data uploaded.";
            // This is the only place Save is enabled, so only a report from a successful run can
            // be saved.
            save.Enabled = true;
            ShowNamedPrograms(report);
            // Assigned last, after the grid is filled. If Assess or ShowNamedPrograms throws
            // first, the catch sets an incomplete assessment instead.
            webAssessment = assessment;
        }
        catch
        {
            // Any exception from the checks, the assessment or the grid fill ends here, and the
            // user sees an explicit "incomplete" state rather than an empty list that could look
            // clean.
            heading.Text = "Check incomplete";
            heading.ForeColor = Color.FromArgb(82, 69, 134);
            result.Text = "Checks could not finish or their results could not be read. This is not a clean result. Contact your IT team or Harbor Lane IT for further assessment.";
            progress.Text = "No result available. No data uploaded.";
            programs.Rows.Clear();
            programCount.Text = "Program list unavailable";
            programNote.Text = "The program list could not be read. An empty list is not proof that no remote-access programs are present.";
            // Builds a fallback assessment from the texts just shown, so the web result can still
            // report the failed run.
            webAssessment = new Assessment("incomplete", heading.Text, result.Text, heading.ForeColor, 0, 9);
        }
        finally
        {
            // Runs on both paths. The run button comes back only if consent is still checked, and
            // consent cannot change during a run because its box is disabled.
            consent.Enabled = true;
            scan.Enabled = consent.Checked;
            webReturn.Enabled = true;
        }
        // Set after both success and failure, right before the web result may open with it.
        lastCheckedAt = DateTime.UtcNow;
        webResult.Enabled = true;
        if (webReturn.Checked) OpenWebResult();
    }
    private void ShowNamedPrograms(Dictionary<string, object> inventory)
    {
        // Clears first, so calling this again replaces the rows instead of adding to them.
        programs.Rows.Clear();
        List<ProgramRow> rows = Program.NamedPrograms(inventory);
        foreach (ProgramRow row in rows) programs.Rows.Add(row.Name, row.Source, row.State);
        // Rows flagged Installed count as installed and all other rows count as other entries. For
        // example, five rows with two flagged give "Programs listed as installed: 2. Other
        // remote-access entries: 3."
        int installedCount = rows.FindAll(r => r.Installed).Count;
        programCount.Text = "Programs listed as installed: " + installedCount + ". Other remote-access entries: " + (rows.Count - installedCount) + ".";
        // The note joins three parts: a completeness sentence chosen by
        // Program.InstalledInventoryComplete, a no-match sentence only when there are zero rows,
        // and a fixed caveat.
        programNote.Text = (Program.InstalledInventoryComplete(inventory) ? "Installed-program records were checked for this machine and the current user. " : "The installed-program check was incomplete; the list may be partial. ") + (rows.Count == 0 ? "No named matches were found in the completed checks. " : "") + "Other rows identify running processes, services, startup entries, tasks, or Windows settings; they do not prove installation or unauthorized access. This list covers known indicators and can miss renamed, unknown, hidden, or other-user programs.";
        // Clearing the selection stops the grid from showing its first row highlighted by default.
        if (programs.Rows.Count > 0) programs.ClearSelection();
    }
    /// <summary>
    /// Fills the form with sample data and draws it to a PNG file. The sample dictionary uses the
    /// keys that Program.NamedPrograms and InstalledInventoryComplete are given here: a Checks list
    /// with Name and Completed, and an Indicators list with Check, ProgramName and an optional
    /// ProgramState.
    /// </summary>
    internal void RenderSample(string outputPath)
    {
        // Visual-only preview: no device reads and no live result sharing.
        Text = "SOLVENIX Remote Access Check - EXAMPLE PREVIEW";
        ClientSize = new Size(850, 1050);
        heading.Text = "Example preview - not a scan of this computer";
        heading.ForeColor = Color.FromArgb(128, 72, 0);
        result.Text = "Sample entries below demonstrate the customer program list. Finding a remote-support program does not prove malicious or unauthorized access.";
        progress.Text = "UI preview with illustrative software names. No device checks performed.";
        var sample = new Dictionary<string, object> {
            { "Checks", new object[] { new Dictionary<string, object> {
                { "Name", "Installed software (machine and current user)" }, { "Completed", true } } } },
            { "Indicators", new object[] {
                new Dictionary<string, object> { { "Check", "Installed software" }, { "ProgramName", "AnyDesk" } },
                new Dictionary<string, object> { { "Check", "Installed software" }, { "ProgramName", "TeamViewer" } },
                new Dictionary<string, object> { { "Check", "Running processes" }, { "ProgramName", "AnyDesk" } },
                new Dictionary<string, object> { { "Check", "Background services" }, { "ProgramName", "Splashtop Remote Service" }, { "ProgramState", "Service configured" } } } }
        };
        ShowNamedPrograms(sample);
        // Checking consent fires CheckedChanged, so the run button appears enabled in the image.
        consent.Checked = true;
        webReturn.Checked = false;
        // The form is never shown, so handles are created and layout is forced on every control
        // before drawing. The second PerformLayout lays out the form again now that its children
        // have handles and sizes.
        CreateControl();
        PerformLayout();
        PreparePreviewControls(this);
        PerformLayout();
        // Width and Height are the form's outer size, not ClientSize, so the bitmap covers the
        // whole window area that DrawToBitmap paints.
        using (Bitmap bitmap = new Bitmap(Width, Height)) { DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height)); bitmap.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png); }
    }
    private static void PreparePreviewControls(Control control)
    {
        // Reading Handle forces the window handle to be created. The method then recurses
        // depth-first through every child control.
        _ = control.Handle;
        control.PerformLayout();
        foreach (Control child in control.Controls) PreparePreviewControls(child);
    }
    private void OpenWebResult()
    {
        // Returns early before any run has finished. After a failed run, report is null while the
        // assessment is the incomplete fallback.
        if (webAssessment == null) return;
        try
        {
            Process.Start(new ProcessStartInfo(Program.WebResultUrl(webAssessment, lastCheckedAt, report)) { UseShellExecute = true });
        }
        catch
        {
            MessageBox.Show("The browser could not open your result. Your result remains visible in this app. Contact SOLVENIX at 555-010-4477 if you need help.", Text);
        }
    }
    private void SaveReport()
    {
        // Returns early when no successful report exists, even though the button should already be
        // disabled then.
        if (report == null) return;
        if (MessageBox.Show("This local report contains technical software names and paths that may include your user name. It will not be sent automatically. Save it only where you intend to keep it. Continue?", "Save technician report", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) != DialogResult.Yes) return;
        using (SaveFileDialog dialog = new SaveFileDialog
        {
            Filter = "Text report (*.txt)|*.txt",
            FileName = "SOLVENIX-Remote-Access-Report.txt",
            OverwritePrompt = true
        })
        {
            if (dialog.ShowDialog() != DialogResult.OK) return;
            try
            {
                // The assessment is recomputed from the stored report rather than reused. It sits
                // inside the try, so an error here gives the same could-not-save message as a
                // write error.
                Assessment assessment = Program.Assess(report);
                // Writes the heading, the result text, a caveat and the serialized report,
                // separated by CRLF line breaks. The encoding is UTF-8 without a byte-order mark.
                File.WriteAllText(dialog.FileName,
                    "SOLVENIX Remote Access Check - technician report" + "\r\n" +
                    assessment.Heading + "\r\n" + assessment.Text + "\r\n" + "\r\n" +
                    "Remote-access capability does not establish malicious access. No full malware scan was performed." +
                    "\r\n" + "\r\n" + Program.Json.Serialize(report),
                    new UTF8Encoding(false));
            }
            catch
            {
                MessageBox.Show("The report could not be saved. Choose a writable local folder.", Text);
            }
        }
    }
}
/// <summary>
/// A button that uses the normal painting when enabled and paints its own grey look when disabled.
/// </summary>
internal sealed class AccentButton : Button
{
    protected override void OnPaint(PaintEventArgs e)
    {
        // When enabled, the flat red style set on the run button applies unchanged.
        if (Enabled) { base.OnPaint(e); return; }
        Rectangle rect = ClientRectangle;
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(229, 231, 235)))
            e.Graphics.FillRectangle(fill, rect);
        using (Pen border = new Pen(Color.FromArgb(156, 163, 175)))
            e.Graphics.DrawRectangle(border, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
        // Text is drawn centered on one line in dark grey, since the base painting is skipped
        // here.
        TextRenderer.DrawText(e.Graphics, Text, Font, rect, Color.FromArgb(55, 65, 81),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
