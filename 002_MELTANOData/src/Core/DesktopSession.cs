using Newtonsoft.Json.Linq;
using System.IO;

namespace MELTANO.Data.Core
{
	/// <summary>
	/// Provides the exposure to create a default session and to create a session definition for a desktop session
	/// </summary>
	public static class DesktopSession
	{
		/// <summary>
		/// Creates a desktop session definition with desktop session settings defined by the current default configuration
		/// </summary>
		/// <param name="sessionName">specifies the name of a specific session to find in the configuration</param>
		/// <returns>A desktop session definition</returns>
		public static IDesktopSessionDefinition Definition(string sessionName = null)
		{
			return new DesktopSessionDefinition(sessionName);
		}

		/// <summary>
		/// Creates a desktop session definition with desktop session settings defined by the current appKey input configuration
		/// </summary>
		/// <param name="sessionName">specifies the name of a specific session to find in the configuration</param>
		/// <param name="config">a configuration defining the appKey values to be used in the session</param>
		/// <returns></returns>
		public static IDesktopSessionDefinition Definition(string sessionName, JObject config)
		{
			return new DesktopSessionDefinition(sessionName, config);
		}

		/// <summary>
		/// Creates a desktop session definition with desktop session settings defined by a json configuration in the supplied stream
		/// </summary>
		/// <param name="sessionName">specifies the name of a specific session to find in the configuration</param>
		/// <param name="stream">a stream containing a json file with a valid configuration.  This stream could be the result of
		///  a general resource stream or stream returned form a file in the underlying device</param>
		/// <param name="resourceName">an optional name to be used by the logger for tracing</param>
		/// <returns></returns>
		public static IDesktopSessionDefinition Definition(string sessionName, Stream stream, string resourceName = null)
		{
			return new DesktopSessionDefinition(sessionName, stream, resourceName);
		}

		/// <summary>
		/// Creates a desktop session definition with desktop session settings defined by the current appKey input configuration
		/// </summary>
		/// <param name="config">a configuration defining the appKey values to be used in the session</param>
		/// <returns>A desktop session definition with desktop session settings defined by supplied configuration</returns>
		public static IDesktopSessionDefinition Definition(JObject config)
		{
			return new DesktopSessionDefinition(config);
		}

		/// <summary>
		/// Creates a desktop session definition with desktop session settings defined by a json configuration in the supplied stream
		/// </summary>
		/// <param name="stream">a stream containing a json file with a valid configuration.  This stream could be the result of
		///  a general resource stream or stream returned form a file in the underlying device</param>
		/// <param name="resourceName">an optional name to be used by the logger for tracing</param>
		/// <returns>A desktop session definition with desktop session settings defined by stream configuration</returns>
		public static IDesktopSessionDefinition Definition(Stream stream, string resourceName = null)
		{
			return new DesktopSessionDefinition(stream, resourceName);
		}

		/// <summary>
		/// Internal overload that reuses an already loaded configuration instead of reading one
		/// again.
		/// </summary>
		internal static IDesktopSessionDefinition Definition(string sessionName, IDataLibraryConfig config)
		{
			return new DesktopSessionDefinition(sessionName, config);
		}
	}
}
