namespace MQCommonLibrary.Options;

public record EnvironmentVariablesOptions
{
    public string COD_SERVICE_URL { get; set; } = "http://localhost:8079";
}
