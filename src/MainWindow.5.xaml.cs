using System.Windows;

namespace GameloopFix;

public sealed partial class MainWindow : Window
{
}
