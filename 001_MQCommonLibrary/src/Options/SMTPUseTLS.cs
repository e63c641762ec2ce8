/*
 * Two SMTP transport security choices: no TLS, or STARTTLS.
 */
namespace MQCommonLibrary.Options;

public enum SMTPUseTLS
{
    None,
    Starttls
}
