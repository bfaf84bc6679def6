using System;
using Microsoft.UI.Xaml.Markup;
using VelneRo.Services;

namespace Microsoft.Windows.ApplicationModel.Resources;

/// <summary>
/// XAML markup extension that looks up a string of the app's Resources.resw by its Name, for
/// example Text="{resources:ResourceString Name=HelpView_About_PanelTitle}".
/// </summary>
[MarkupExtensionReturnType(ReturnType = typeof(string))]
public sealed partial class ResourceString : MarkupExtension
{
    private static readonly Lazy<ResourceLoader?> Loader = new(CreateLoader);

    public string Name { get; set; } = string.Empty;

    protected override object ProvideValue()
    {
        return ResourceHelper.GetString(Loader.Value, Name);
    }

    private static ResourceLoader? CreateLoader()
    {
        try
        {
            return new ResourceLoader();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
