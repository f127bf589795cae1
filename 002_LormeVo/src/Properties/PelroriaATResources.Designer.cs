using System.Globalization;
using System.Resources;

namespace LormeVo.Properties
{
  /// <summary>
  /// Strongly typed access to PelroriaATResources.resx.
  /// </summary>
  internal static class PelroriaATResources
  {
    private static ResourceManager _resourceManager;

    internal static ResourceManager ResourceManager =>
      _resourceManager ?? (_resourceManager = new ResourceManager("LormeVo.Properties.PelroriaATResources", typeof(PelroriaATResources).Assembly));

    internal static CultureInfo Culture { get; set; }

    /// <summary>The application's name.</summary>
    internal static string AppName => ResourceManager.GetString("AppName", Culture);
  }
}
