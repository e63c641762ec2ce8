/*
 * Three SMTP authentication modes: none, login authentication, or NTLM authentication.
 */
namespace MQCommonLibrary.Options;

public enum SMTPAuth
{
    NoAuthentication,
    UseAuthenticationLogin,
    UserAuthenticationNTLM
}
