using System.Windows;
using RemoteDesktop.Shared.Localization;

namespace RemoteDesktop.App.UI;

public partial class StartWindow : Window
{
    /// <summary>
    /// Stays None unless a button sets it, so closing the window any other way makes Choose return
    /// None.
    /// </summary>
    private StartMode _mode;

    public StartWindow()
    {
        InitializeComponent();
        ApplyTexts();
        Loc.Changed += ApplyTexts;
        // Loc.Changed is a static event. Detaching on close stops it from keeping this window
        // alive and updating it after closing.
        Closed += (_, _) => Loc.Changed -= ApplyTexts;
        Loaded += (_, _) => CustomerButton.Focus();
    }

    /// <summary>Setzt alle neu aufbaubaren Texte (Sprachwechsel live).</summary>
    private void ApplyTexts()
    {
        FlowDirection = Loc.IsRightToLeft
            ? System.Windows.FlowDirection.RightToLeft
            : System.Windows.FlowDirection.LeftToRight;
        Title = "Belleza  V " + RemoteDesktop.Shared.Configuration.BellezaVersion.Number;
        SubTitle.Text = Loc.T("start.question");
        CustomerTitle.Text = Loc.T("start.customer.title");
        CustomerSub.Text = Loc.T("start.customer.sub");
        SupportTitle.Text = Loc.T("start.support.title");
        SupportSub.Text = Loc.T("start.support.sub");
        NoteText.Text = Loc.T("start.note");
        LegalText.Text = Loc.T("footer.legal");
    }

    public static StartMode Choose()
    {
        var w = new StartWindow();
        w.ShowDialog();
        return w._mode;
    }

    private void Customer_Click(object sender, RoutedEventArgs e)
    {
        _mode = StartMode.Kunde;
        Close();
    }

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        _mode = StartMode.Support;
        Close();
    }
}
