using System.Windows;
using System.Windows.Controls;
using RemoteDesktop.Shared.Localization;

namespace RemoteDesktop.Client.UI;

/// <summary>
/// The compact language dropdown. Drop it into any
/// window or overlay; it tracks the process-wide <see cref="Loc.Current"/>
/// language and re-syncs on <see cref="Loc.Changed"/>, so all do the same.
/// </summary>
public sealed class LanguageSelector : ComboBox
{
    private bool _loading;

    public LanguageSelector()
    {
        ItemsSource = Loc.Languages;
        Width = 72;
        Padding = new Thickness(8, 2, 4, 2);
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Center;
        ToolTip = "Sprache / Language";

        Reload();
        Loc.Changed += Reload;
        Unloaded += (_, _) => Loc.Changed -= Reload;
        Loaded += (_, _) => { Loc.Changed -= Reload; Loc.Changed += Reload; Reload(); };
    }

    private void Reload()
    {
        // The flag stops this selection from being written back to Loc.Current, which would raise
        // Changed again.
        _loading = true;
        SelectedItem = Loc.Current;
        _loading = false;
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);
        // A null or non-string selection is ignored.
        if (!_loading && SelectedItem is string code)
        {
            Loc.Current = code;
        }
    }
}
