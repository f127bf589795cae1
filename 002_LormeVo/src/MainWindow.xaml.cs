using System.Windows;

namespace AdapterTool
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    public MainWindow(AppInfoViewModel viewModel)
    {
      InitializeComponent();
      DataContext = viewModel;
    }
  }
}
