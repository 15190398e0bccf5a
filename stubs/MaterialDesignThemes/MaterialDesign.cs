// Stand-in for the MaterialDesignThemes package, which the package registry here does not serve.
// It holds only what 003 ChatPanel.xaml uses: ButtonAssist.CornerRadius, PackIcon with the two
// Kind values, and the two button styles in Themes/Buttons.xaml (merged by the app's App.xaml).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf;

/// <summary>Rounds the corners of a button whose style binds to this value.</summary>
public static class ButtonAssist
{
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached(
        "CornerRadius", typeof(CornerRadius), typeof(ButtonAssist), new PropertyMetadata(new CornerRadius(2)));

    public static CornerRadius GetCornerRadius(DependencyObject element) => (CornerRadius)element.GetValue(CornerRadiusProperty);
    public static void SetCornerRadius(DependencyObject element, CornerRadius value) => element.SetValue(CornerRadiusProperty, value);
}

public enum PackIconKind
{
    Attachment,
    SendOutline
}

/// <summary>An icon drawn as one glyph of the system font.</summary>
public class PackIcon : ContentControl
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new PropertyMetadata(PackIconKind.Attachment, (d, _) => ((PackIcon)d).ShowGlyph()));

    public PackIcon()
    {
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
        ShowGlyph();
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    private void ShowGlyph() => Content = new TextBlock
    {
        Text = Kind == PackIconKind.SendOutline ? "\u27A4" : "\U0001F4CE",
        FontSize = 13
    };
}
