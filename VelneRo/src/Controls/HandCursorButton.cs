using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace VelneRo.Controls;

/// <summary>
/// A button that shows the hand cursor while the pointer is over it.
/// </summary>
public partial class HandCursorButton : Button
{
    public HandCursorButton()
    {
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
    }
}
