// Stand-in for CommunityToolkit.WinUI.Controls.SettingsCard (the toolkit package is not served
// here): a card that shows an icon, a header and a description on the left and its content on the
// right.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace CommunityToolkit.WinUI.Controls;

public partial class SettingsCard : ContentControl
{
    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(nameof(Header), typeof(object), typeof(SettingsCard), new PropertyMetadata(null, OnPartChanged));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(object), typeof(SettingsCard), new PropertyMetadata(null, OnPartChanged));

    public static readonly DependencyProperty HeaderIconProperty =
        DependencyProperty.Register(nameof(HeaderIcon), typeof(IconElement), typeof(SettingsCard), new PropertyMetadata(null, OnPartChanged));

    internal const string CardLayoutXaml = """
        <Grid Padding="16,12" MinHeight="68" ColumnSpacing="16">
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width="Auto" />
                <ColumnDefinition Width="*" />
                <ColumnDefinition Width="Auto" />
            </Grid.ColumnDefinitions>
            <ContentPresenter x:Name="IconPresenter" VerticalAlignment="Center" />
            <StackPanel Grid.Column="1" VerticalAlignment="Center">
                <ContentPresenter x:Name="HeaderPresenter" />
                <ContentPresenter x:Name="DescriptionPresenter" FontSize="12" Foreground="{ThemeResource TextFillColorSecondaryBrush}" />
            </StackPanel>
            <ContentPresenter Grid.Column="2" VerticalAlignment="Center" Content="{TemplateBinding Content}" />
        </Grid>
        """;

    private const string CardTemplateXaml = $"""
        <ControlTemplate
            xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
            xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
            TargetType="ContentControl">
            <Border
                Background="{"{ThemeResource CardBackgroundFillColorDefaultBrush}"}"
                BorderBrush="{"{ThemeResource CardStrokeColorDefaultBrush}"}"
                BorderThickness="1"
                CornerRadius="4">
                {CardLayoutXaml}
            </Border>
        </ControlTemplate>
        """;

    private ContentPresenter? _iconPresenter;
    private ContentPresenter? _headerPresenter;
    private ContentPresenter? _descriptionPresenter;

    /// <summary>
    /// This stub derives from ContentControl, so it has no Click event, IsClickEnabled or
    /// ActionIcon, unlike the toolkit's SettingsCard, which is a ButtonBase. Its look comes from a
    /// template string here instead of the toolkit's theme style.
    /// </summary>
    public SettingsCard()
        : this(CardTemplateXaml)
    {
    }

    protected SettingsCard(string templateXaml)
    {
        Template = (ControlTemplate)XamlReader.Load(templateXaml);
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
    }

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public object? Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public IconElement? HeaderIcon
    {
        get => (IconElement?)GetValue(HeaderIconProperty);
        set => SetValue(HeaderIconProperty, value);
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _iconPresenter = GetTemplateChild("IconPresenter") as ContentPresenter;
        _headerPresenter = GetTemplateChild("HeaderPresenter") as ContentPresenter;
        _descriptionPresenter = GetTemplateChild("DescriptionPresenter") as ContentPresenter;
        UpdateParts();
    }

    private static void OnPartChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((SettingsCard)sender).UpdateParts();
    }

    private void UpdateParts()
    {
        Show(_iconPresenter, HeaderIcon);
        Show(_headerPresenter, Header);
        Show(_descriptionPresenter, Description);
    }

    private static void Show(ContentPresenter? presenter, object? content)
    {
        if (presenter != null)
        {
            presenter.Content = content;
            presenter.Visibility = content == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
