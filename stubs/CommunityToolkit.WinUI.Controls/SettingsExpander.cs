// Stand-in for CommunityToolkit.WinUI.Controls.SettingsExpander (the toolkit package is not served
// here): a settings card that expands to show its Items below it.
using System.Collections.Generic;
using Microsoft.UI.Xaml.Controls;

namespace CommunityToolkit.WinUI.Controls;

public partial class SettingsExpander : SettingsCard
{
    private const string ExpanderTemplateXaml = $"""
        <ControlTemplate
            xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
            xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
            TargetType="ContentControl">
            <Expander HorizontalAlignment="Stretch" HorizontalContentAlignment="Stretch">
                <Expander.Header>
                    {CardLayoutXaml}
                </Expander.Header>
                <ItemsControl x:Name="ItemsHost" />
            </Expander>
        </ControlTemplate>
        """;

    public SettingsExpander()
        : base(ExpanderTemplateXaml)
    {
    }

    /// <summary>
    /// Unlike the toolkit's SettingsExpander, this stub has no IsExpanded property, so code cannot
    /// open or close it.
    /// </summary>
    public IList<object> Items { get; } = new List<object>();

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("ItemsHost") is ItemsControl itemsHost)
        {
            itemsHost.ItemsSource = Items;
        }
    }
}
