using System.Windows;

namespace BlendDock.App;

public partial class MainWindow : Window
{
}
