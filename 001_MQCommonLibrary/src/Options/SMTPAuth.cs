namespace MQCommonLibrary.Options;

public enum SMTPAuth
{
    None,
    Login
}
