using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Plugins.Core.Fields.Interfaces
{
    /// <summary>
    /// Built for one field request; Fields lists what the rules need, so a subscription must ask
    /// for those fields for Refresh and Update to derive values.
    /// </summary>
    public interface IFieldProcessor
    {
        /// <summary>
        /// A collection of fields which are required by the derivation rules.
        /// </summary>
        IEnumerable<string> Fields { get; }

        /// <summary>
        /// Compute the field derivation given an image data
        /// </summary>
        /// <param name="image">A refresh image. The image is temporarily modified during the derivation</param>
        /// <returns>A collection of computed fields</returns>
        JToken? Refresh(JToken image);
        
        /// <summary>
        /// Calculates the field derivation on an update message
        /// </summary>
        /// <param name="image">A full image.</param>
        /// <param name="delta">A partial content which is used to modify the image</param>
        /// <returns>A collection of computed fields</returns>
        JToken? Update(JToken image, JToken delta);

        /// <summary>
        /// Computes derived field values from the incoming data and raises the callback.
        /// </summary>
        JToken? UpdateCallback(JToken data, object stream);
        
        /// <summary>
        /// Computes refresh-specific derived field values from the data and raises callback.
        /// </summary>
        JToken? RefreshCallback(JToken data, object stream);
    }
}
