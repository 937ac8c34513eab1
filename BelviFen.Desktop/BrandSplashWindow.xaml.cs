/*
 * Splash window whose text is localized right after its XAML loads.
 */
using System.Windows;

namespace BelviFen.Desktop;

public partial class BrandSplashWindow : Window
{
    public BrandSplashWindow()
    {
        InitializeComponent();
        Localization.Apply(this);
    }
}
