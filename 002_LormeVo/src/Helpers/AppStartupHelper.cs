using System;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AdapterTool.Helpers
{
  /// <summary>
  /// Steps of the application's start.
  /// </summary>
  public static class AppStartupHelper
  {
    /// <summary>
    /// Installs the dispatcher's synchronization context on the startup thread, so that work
    /// awaited from here on resumes on the UI thread.
    /// </summary>
    public static void Synchronize()
    {
      SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
    }

    /// <summary>
    /// The image at the given pack URI.
    /// </summary>
    public static ImageSource GetIcon(string packUri)
    {
      return BitmapFrame.Create(new Uri(packUri, UriKind.Absolute));
    }
  }
}
