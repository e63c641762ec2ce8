/*
 * Mail settings with default values: the XML tag names for recipients and subject, and an optional
 * custom send timeout.
 */
namespace MQHandlerMail.Options;

public record MailOptions
{
	public string RecipientsXmlTag { get; set; } = "recipient";

	public string MailSubjectXmlTag { get; set; } = "subject";

	public bool UseCustomTimeout { get; set; } = true;

	public int SendTimeout { get; set; } = 10000;
}
