using System.Windows;

namespace VSTExtifier;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
