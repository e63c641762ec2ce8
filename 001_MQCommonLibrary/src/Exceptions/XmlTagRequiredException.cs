/*
 * Exception whose message reports that tag <requiredXmlTag> is absent or empty for the named
 * topic.
 */
namespace MQCommonLibrary.Exceptions;

public class XmlTagRequiredException(string requiredXmlTag, string topicName) : Exception(GetMessage(requiredXmlTag, topicName))
{
    private static string GetMessage(string requiredXmlTag, string topicName) =>
        $"No tag or no content in tag <{requiredXmlTag}> for topic: {topicName}";
}
