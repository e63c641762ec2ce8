namespace MQTransformAPI.Services;

public interface ITransformerService
{
    public string TransformXmlMessage(string xmlMessage, string xslTemplatePath);
}
