/*
 * Builds and shows the main window when the WPF application starts. The Startup handler first
 * calls AppStartupHelper.Synchronize, then loads the icon and wraps the app name, a fixed list of
 * adapter type names and the icon in an AppInfoViewModel that the MainWindow receives.
 */
using System.Collections.Generic;
using System.Windows;
using AdapterTool;
using AdapterTool.Helpers;

namespace LormeVo
{
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App : Application
  {
    public App()
    {
      // Registered in the constructor so the handler is attached before Startup is raised.
      Startup += App_Startup;
    }

    private void App_Startup(object sender, StartupEventArgs e)
    {
      // Runs before any window is created.
      AppStartupHelper.Synchronize();

      // Passed as given to the view model.
      var supportedAdapterTypes = new List<string> { "DLA332",
                                                     "DLAWIR32",
                                                     "DLAUSB32",
                                                     "NORCAN32",
                                                     "NORTDA32",
                                                     "CIL8R32",
                                                     "CIL7R32"
                                                   };

      // This pack URI resolves only if the icon is compiled as a resource into the LormeVo
      // assembly.
      var iconSource = AppStartupHelper.GetIcon("pack://application:,,,/LormeVo;component/Images/PelroriaLogo.ico");

      var mainWindow = new MainWindow(new AppInfoViewModel(LormeVo.Properties.PelroriaATResources.AppName, supportedAdapterTypes, iconSource));
      // The window is constructed fully before it is shown.
      mainWindow.Show();
    }
  }
}
