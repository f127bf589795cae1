using System.Collections.Generic;
using System.Windows.Media;

namespace AdapterTool
{
  /// <summary>
  /// What the main window shows: the app name, its icon and the supported adapter types.
  /// </summary>
  public class AppInfoViewModel
  {
    public AppInfoViewModel(string appName, IEnumerable<string> supportedAdapterTypes, ImageSource iconSource)
    {
      AppName = appName;
      SupportedAdapterTypes = new List<string>(supportedAdapterTypes);
      IconSource = iconSource;
    }

    public string AppName { get; }

    public IReadOnlyList<string> SupportedAdapterTypes { get; }

    public ImageSource IconSource { get; }
  }
}
