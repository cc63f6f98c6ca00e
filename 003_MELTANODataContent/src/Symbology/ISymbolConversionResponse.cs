/*
 * Adds the converted symbol data to the shared delivery response contract.
 */
namespace MELTANO.Data.Content.Symbology
{
    public interface ISymbolConversionResponse : MELTANO.Data.Delivery.Request.IResponse
    {
        ISymbolConversionData Data { get; }
    }
}
