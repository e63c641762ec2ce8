/*
 * Contract for applying an XSL template file to an XML message string.
 */
namespace MQTransformAPI.Services;

public interface ITransformerService
{
    public string? TransformXmlMessage(string? xmlMessage, string xslTemplatePath);
}
