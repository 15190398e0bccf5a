/*
 * Shows a modal right-to-left form that edits an AppSettings object in place and persists it
 * through ConfigurationService. The constructor lays out the controls with BuildUI, which stacks
 * them top to bottom by passing a running y offset by reference through the Add helpers, and then
 * LoadCurrentSettings copies the current values in. Only the save button writes control values
 * back onto the settings object, calls Save and sets _saved; cancel and the close box change
 * nothing. ShowSettings runs the form on its own STA thread, blocks on Join, and returns whether a
 * save happened.
 */
using RemoteDesktop.Shared.Configuration;

namespace RemoteDesktop.Agent.UI;

/// <summary>
/// הגדרות Agent -- interface גרפי להגדרות.
/// </summary>
public class SettingsDialog : Form
{
    /// <summary>
    /// The caller's own instance; SaveSettings mutates it directly, so the caller sees new values
    /// even though ShowSettings returns only a bool.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly ConfigurationService _configService;
    /// <summary>
    /// Set only by SaveSettings and read by ShowSettings after ShowDialog returns.
    /// </summary>
    private bool _saved;

    /// <summary>
    /// Assigned in BuildUI before anything reads them; null! only quiets the nullable warning until
    /// then.
    /// </summary>
    private TextBox _serverUrlTextBox = null!;
    private NumericUpDown _fpsNumeric = null!;
    private NumericUpDown _qualityNumeric = null!;
    private CheckBox _hwAccelCheckBox = null!;
    private CheckBox _requireApprovalCheckBox = null!;
    private CheckBox _allowFileTransferCheckBox = null!;
    private CheckBox _allowClipboardCheckBox = null!;
    private CheckBox _allowAudioCheckBox = null!;

    private SettingsDialog(AppSettings settings, ConfigurationService configService)
    {
        _settings = settings;
        _configService = configService;

        Text = "QUATELOR Agent — הגדרות";
        Size = new Size(420, 480);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(21, 29, 40);
        ForeColor = Color.FromArgb(240, 244, 248);
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Font = new Font("Segoe UI", 9);

        // Order matters: LoadCurrentSettings writes to the controls BuildUI creates, so swapping
        // these calls would dereference null fields.
        BuildUI();
        LoadCurrentSettings();
    }

    private void BuildUI()
    {
        // Running vertical position; each Add helper places its control at y and advances it by
        // that row's height (24, 20, 30 or 26).
        var y = 15;

        AddSectionLabel("שרת", ref y);
        AddLabel("כתובת שרת:", ref y);
        _serverUrlTextBox = AddTextBox(_settings.Server.Url, ref y);
        // The URL is typed left to right even though the rest of the form is right-to-left.
        _serverUrlTextBox.RightToLeft = RightToLeft.No;

        y += 10;
        AddSectionLabel("לכידת מסך", ref y);
        AddLabel("קצב פריימים (FPS):", ref y);
        // AddNumeric clamps the stored frame rate into 1..60, so an out-of-range stored value
        // shows as the nearest bound instead of throwing.
        _fpsNumeric = AddNumeric(1, 60, _settings.Capture.FrameRate, ref y);
        AddLabel("איכות (1-100):", ref y);
        // Range is 10..100; a stored quality of 5 is shown, and on save written back, as 10.
        _qualityNumeric = AddNumeric(10, 100, _settings.Capture.Quality, ref y);
        _hwAccelCheckBox = AddCheckBox("האצת חומרה (DXGI)", _settings.Capture.UseHardwareAcceleration, ref y);

        y += 10;
        AddSectionLabel("אבטחה", ref y);
        // Reads the single combined RequiresConnectionApproval value, while SaveSettings writes
        // the choice into three separate settings.
        _requireApprovalCheckBox = AddCheckBox("דרוש אישור לחיבורים (מצב מלווה)", _settings.RequiresConnectionApproval, ref y);
        _allowFileTransferCheckBox = AddCheckBox("אפשר העברת קבצים", _settings.Agent.AllowFileTransfer, ref y);
        _allowClipboardCheckBox = AddCheckBox("אפשר לוח ההדבקה", _settings.Agent.AllowClipboard, ref y);
        _allowAudioCheckBox = AddCheckBox("אפשר אודיו", _settings.Agent.AllowAudio, ref y);

        y += 20;
        // Width is already 420 from the constructor, so save sits at X 300 and cancel at X 200 on
        // the same row.
        var saveButton = new Button
        {
            Text = "שמור", BackColor = Color.FromArgb(0, 191, 99),
            ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
            Size = new Size(90, 32), Location = new Point(Width - 120, y)
        };
        saveButton.FlatAppearance.BorderSize = 0;
        saveButton.Click += (_, _) => SaveSettings();
        Controls.Add(saveButton);

        var cancelButton = new Button
        {
            Text = "ביטול",
            ForeColor = Color.FromArgb(160, 174, 192),
            FlatStyle = FlatStyle.Flat, Size = new Size(80, 32),
            Location = new Point(Width - 220, y)
        };
        cancelButton.FlatAppearance.BorderColor = Color.FromArgb(42, 58, 77);
        // Cancel only closes; _saved stays false and no field of _settings has been touched.
        cancelButton.Click += (_, _) => Close();
        Controls.Add(cancelButton);
    }

    private void LoadCurrentSettings()
    {
        _serverUrlTextBox.Text = _settings.Server.Url;
        // Clamped to the same ranges as the controls, because assigning a NumericUpDown Value
        // outside Minimum..Maximum throws.
        _fpsNumeric.Value = Math.Clamp(_settings.Capture.FrameRate, 1, 60);
        _qualityNumeric.Value = Math.Clamp(_settings.Capture.Quality, 10, 100);
        _hwAccelCheckBox.Checked = _settings.Capture.UseHardwareAcceleration;
        _requireApprovalCheckBox.Checked = _settings.RequiresConnectionApproval;
        _allowFileTransferCheckBox.Checked = _settings.Agent.AllowFileTransfer;
        _allowClipboardCheckBox.Checked = _settings.Agent.AllowClipboard;
        _allowAudioCheckBox.Checked = _settings.Agent.AllowAudio;
    }

    private void SaveSettings()
    {
        // Surrounding whitespace is trimmed before the URL is stored.
        _settings.Server.Url = _serverUrlTextBox.Text.Trim();
        _settings.Capture.FrameRate = (int)_fpsNumeric.Value;
        _settings.Capture.Quality = (int)_qualityNumeric.Value;
        _settings.Capture.UseHardwareAcceleration = _hwAccelCheckBox.Checked;
        // One checkbox drives three settings: Agent.RequireApproval and
        // Security.RequireConnectionApproval get the checked value and
        // Security.AllowUnattendedAccess gets its opposite. Example: unchecking stores false,
        // false, true.
        var require = _requireApprovalCheckBox.Checked;
        _settings.Agent.RequireApproval = require;
        _settings.Security.RequireConnectionApproval = require;
        _settings.Security.AllowUnattendedAccess = !require;
        _settings.Agent.AllowFileTransfer = _allowFileTransferCheckBox.Checked;
        _settings.Agent.AllowClipboard = _allowClipboardCheckBox.Checked;
        _settings.Agent.AllowAudio = _allowAudioCheckBox.Checked;

        // Runs after every control is copied onto _settings, so the saved state is complete; if
        // Save throws, _saved stays false and the form stays open.
        _configService.Save();
        _saved = true;
        Close();
    }

    /// <summary>
    /// Every Add helper follows one pattern: create a control at X 15 and the current y, add it to
    /// the form, then advance y by the row height.
    /// </summary>
    private void AddSectionLabel(string text, ref int y)
    {
        var label = new Label
        {
            Text = text, Font = new Font("Segoe UI", 10, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 191, 99), AutoSize = true,
            Location = new Point(15, y)
        };
        Controls.Add(label);
        y += 24;
    }

    private void AddLabel(string text, ref int y)
    {
        var label = new Label
        {
            Text = text, ForeColor = Color.FromArgb(160, 174, 192),
            AutoSize = true, Location = new Point(15, y)
        };
        Controls.Add(label);
        y += 20;
    }

    private TextBox AddTextBox(string value, ref int y)
    {
        var textBox = new TextBox
        {
            Text = value, BackColor = Color.FromArgb(26, 35, 50),
            ForeColor = Color.FromArgb(240, 244, 248),
            BorderStyle = BorderStyle.FixedSingle,
            Size = new Size(370, 24), Location = new Point(15, y)
        };
        Controls.Add(textBox);
        y += 30;
        return textBox;
    }

    private NumericUpDown AddNumeric(int min, int max, int value, ref int y)
    {
        // Minimum and Maximum come first in the initializer because Value must lie within them
        // when assigned; clamping covers stored values outside the range.
        var numeric = new NumericUpDown
        {
            Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max),
            BackColor = Color.FromArgb(26, 35, 50),
            ForeColor = Color.FromArgb(240, 244, 248),
            Size = new Size(100, 24), Location = new Point(15, y)
        };
        Controls.Add(numeric);
        y += 30;
        return numeric;
    }

    private CheckBox AddCheckBox(string text, bool isChecked, ref int y)
    {
        var checkBox = new CheckBox
        {
            Text = text, Checked = isChecked,
            ForeColor = Color.FromArgb(240, 244, 248),
            AutoSize = true, Location = new Point(15, y)
        };
        Controls.Add(checkBox);
        y += 26;
        return checkBox;
    }

    // ── Static helpers ──

    public static bool ShowSettings(AppSettings settings, ConfigurationService configService)
    {
        bool saved = false;
        // The form runs on its own STA thread with ShowDialog's message loop while the caller
        // waits on Join, the same pattern ApprovalDialog.ShowApproval uses.
        var thread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            using var dialog = new SettingsDialog(settings, configService);
            dialog.ShowDialog();
            // The private _saved field is readable here because this lambda is declared inside
            // SettingsDialog.
            saved = dialog._saved;
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join has no timeout, so the caller blocks until the user saves or closes the form; saved
        // is read only after that.
        thread.Join();
        return saved;
    }
}
