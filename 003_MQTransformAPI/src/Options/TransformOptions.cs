/*
 * Holds the template and transform folder paths, the XML element that names the template, and the
 * fallback template name, each with a default.
 */
namespace MQTransformAPI.Options;

public record TransformOptions
{
    public string TemplatesSourcePath { get; set; } = "templates";
    public string TransformsSourcePath { get; set; } = "transforms";
    public string TemplateNameXmlTag { get; set; } = "notiname";
    public string DefaultTemplateName { get; set; } = "MNS_SimpleMessage"; // name without extension(.xsl)
}
