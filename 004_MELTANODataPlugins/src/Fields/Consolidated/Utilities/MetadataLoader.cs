using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Plugins.Fields.Consolidated.Utilities;

public static class MetadataLoader
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    internal static JObject LoadMetadata(string content)
    {
        try
        {
            return JObject.Parse(content);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Something went wrong with loading metadata from string content.");
            throw new InvalidOperationException(
                "Failed to load metadata from string content.", ex);
        }
    }
    
    /// <summary>
    /// A missing file is logged and then rethrown as FileNotFoundException before any read is
    /// attempted.
    /// </summary>
    internal static string ReadMetadataFromLocalPath(string resourcePath)
    {
        if (!File.Exists(resourcePath))
        {
            _logger.Error("File not found: " + resourcePath + ".");
            throw new FileNotFoundException("File not found: " + resourcePath);
        }

        _logger.Info("Initializing Consolidated Fields Engine with resource path: " + resourcePath);
        return File.ReadAllText(resourcePath, Encoding.UTF8);
    }
    
    /// <summary>
    /// * Reads a file from the embedded resources of the executing assembly.
    /// https://learn.microsoft.com/en-us/dotnet/core/extensions/create-resource-files
    /// * Assembly.GetManifestResourceNames()
    /// https://learn.microsoft.com/en-us/dotnet/api/system.reflection.assembly.getmanifestresourcenames
    /// retrieves all resource names embedded in the assembly.
    /// </summary>
    /// <param name="resourceName">The name of the embedded resource, e.g. "metadata_bundles/fields_v2/metadata.json"</param>
    /// <returns>The content of the embedded resource as a string.</returns>
    internal static string ReadMetadataFromEmbeddedResource(string resourceName)
    {
        // The name is resolved first so the logged path and the stream lookup use the full
        // manifest name.
        var fullResourceName = GetResourceFromEmbedded(resourceName);
        var assembly = Assembly.GetExecutingAssembly();
        _logger.Info("Initializing Consolidated Fields Engine with resource path: " + fullResourceName);
        using (var stream = assembly.GetManifestResourceStream(fullResourceName))
        {
            // A null stream is turned into an InvalidOperationException so callers see the same
            // exception type as for an unknown name.
            if (stream == null)
            {
                _logger.Error("Unable to open embedded resource stream for '" + fullResourceName + "'.");
                throw new InvalidOperationException(
                    "Unable to open embedded resource stream for '" + fullResourceName + "'.");
            }
            // StreamReader defaults to UTF-8 with byte-order-mark detection, matching the encoding
            // used for local files.
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }

    
    /// <summary>
    /// https://learn.microsoft.com/en-us/dotnet/api/system.reflection.assembly.getmanifestresourcenames?view=net-9.0#examples
    /// You cannot retrieve embedded resources using a file pattern.
    /// Instead, loop through all embedded resource names and find the one that matches
    /// by filtering with a partial name.
    /// </summary>
    /// <param name="resourceName">The name of the embedded resource, e.g. "metadata.json"</param>
    /// <returns> a complete resource path confirmed against the current assembly,</returns>
    /// <exception cref="InvalidOperationException">Thrown when no embedded resource name ends with the given name.</exception>
    private static string GetResourceFromEmbedded(string resourceName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        var names = assembly.GetManifestResourceNames();
        // Matching is a case-insensitive suffix test and the first hit wins, so "metadata.json"
        // can pick any resource ending in that text; pass a longer suffix when several resources
        // share a name.
        var fullResourceName = names.FirstOrDefault(rn =>
            rn.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));
        if (fullResourceName == null)
        {
            _logger.Error("Embedded resource '" + resourceName + "' not found in assembly '" + assembly.FullName + "'.");
            throw new InvalidOperationException(
                "Embedded resource '" + resourceName + "' not found in assembly '" + assembly.FullName + "'.");
        }

        return fullResourceName;
    }
}
