/*
 * Loads the fourth wizard page's XAML; it has no behavior of its own.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

namespace VelneRo.Views;

public sealed partial class Step4View : UserControl
{
    public Step4View()
    {
        InitializeComponent();
    }
}
