using Windows.UI.Xaml.Controls;

namespace DrameLia.Common
{
    /// <summary>
    /// SCRADemo's base page.
    /// </summary>
    public class LayoutAwarePage : Page
    {
    }
}
