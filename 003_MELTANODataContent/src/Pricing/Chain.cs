using MELTANO.Data.Content.Data;
using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.Pricing
{
    /// <summary>This namespace holds all Chains data related objects.</summary>
    public static class Chain
    {
        /// <summary>Create an instance of the <see cref="IChainDefinition"/> to request data for the given chain.</summary>
        /// <returns>An instance of the <see cref="IChainDefinition"/> Data object</returns>
        public static IChainDefinition Definition(string item)
        {
            // The item becomes the chain name sent as the "universe" query parameter; it can still
            // be changed later through Name.
            return new ChainDefinition(item);
        }

        /// <summary>Create an empty instance of the <see cref="IChainDefinition"/> to request Chain data.</summary>
        /// <returns>An instance of the <see cref="IChainDefinition"/> Data object</returns>
        public static IChainDefinition Definition()
        {
            // Leaves the name null, so Name must be set before requesting data or the query
            // carries no universe value.
            return new ChainDefinition(null);
        }
    }
}
