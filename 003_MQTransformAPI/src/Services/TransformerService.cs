/*
 * Applies an XSL template file to an XML string and returns the output text, loading and compiling
 * the template again on every call.
 */
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace MQTransformAPI.Services;

public class TransformerService : ITransformerService
{
    public string TransformXmlMessage(string xmlMessage, string xslTemplatePath)
    {
        using (var stringReader = new StringReader(xmlMessage))
        using (var xmlReader = XmlReader.Create(stringReader))
        {
            var transformResultBuilder = new StringBuilder();
            using (var xmlWriter = XmlWriter.Create(transformResultBuilder))
            {
                var xslCompiledTransform = new XslCompiledTransform();
                // Disables the XSLT document() function and enables embedded script blocks.
                var xsltSettings = new XsltSettings(false, true);

                // The URL resolver lets includes and imports resolve relative to the template
                // path.
                xslCompiledTransform.Load(xslTemplatePath, xsltSettings, new XmlUrlResolver());
                xslCompiledTransform.Transform(xmlReader, xmlWriter);

                return transformResultBuilder.ToString();
            }
        }
    }
}
