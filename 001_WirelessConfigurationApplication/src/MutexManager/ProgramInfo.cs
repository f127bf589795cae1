using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MutexManager
{
	/// <summary>
	/// Provides identity information about the running program
	/// </summary>
	internal static class ProgramInfo
	{
		/// <summary>Gets the GUID of the entry assembly, or an empty string if it has none.</summary>
		internal static string AssemblyGuid
		{
			get
			{
				// Only the first GuidAttribute declared directly on the entry assembly is used,
				// because inherited attributes are not searched.
				object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(GuidAttribute), false);
				if (attributes.Length == 0)
				{
					return string.Empty;
				}
				return ((GuidAttribute)attributes[0]).Value;
			}
		}

		/// <summary>Gets the title of the entry assembly, falling back to its file name.</summary>
		internal static string AssemblyTitle
		{
			get
			{
				object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
				if (attributes.Length != 0)
				{
					var titleAttribute = (AssemblyTitleAttribute)attributes[0];
					if (titleAttribute.Title != "")
					{
						return titleAttribute.Title;
					}
				}
				return Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().CodeBase);
			}
		}
	}
}
