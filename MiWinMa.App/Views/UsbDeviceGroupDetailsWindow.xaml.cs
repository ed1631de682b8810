using System.Windows;

namespace MiWinMa.App.Views;

/// <summary>
/// Shows one physical USB device group (its DataContext, a UsbPhysicalDeviceGroup) and its member
/// functions.
/// </summary>
public partial class UsbDeviceGroupDetailsWindow : Window
{
    public UsbDeviceGroupDetailsWindow()
    {
        InitializeComponent();
    }
}
