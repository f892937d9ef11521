// Stand-in for the UWP XAML compiler's output, which that compiler writes only on Windows: each
// page's InitializeComponent, which loads the page's XAML, with fields for the named elements that
// the code uses, and the XAML type-info provider that App asks, here with no types to tell of. The
// app's project compiles this file only where that compiler does not run.
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Markup;

namespace DrameLia
{
    partial class MainPage
    {
        private AppBarButton ConnectButton;
        private AppBarButton DisconnectButton;
        private AppBarButton SendCommandButton;
        private AppBarButton ClearButton;
        private TextBox StatusBlock;
        private ScrollViewer OutputScroller;

        public void InitializeComponent()
        {
            Application.LoadComponent(this, new Uri("ms-appx:///MainPage.xaml"));
        }
    }

    partial class SCRADemo
    {
        private Button ConnectButton;
        private Button DisconnectButton;
        private Button SendCommandButton;
        private TextBox StatusBlock;

        public void InitializeComponent()
        {
            Application.LoadComponent(this, new Uri("ms-appx:///SCRADemo.xaml"));
        }
    }
}

namespace DrameLia.DrameLia_Windows_XamlTypeInfo
{
    internal class XamlTypeInfoProvider
    {
        public IXamlType GetXamlTypeByType(Type type)
        {
            return null;
        }

        public IXamlType GetXamlTypeByName(string typeName)
        {
            return null;
        }
    }
}
