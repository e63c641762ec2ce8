/*
 * Health-check response body giving overall status, the host OS platform name and whether RabbitMQ
 * is reachable.
 */
namespace MQTransportAPI.DTO;

public class HealthCheckDto
{
    public bool IsHealth { get; set; }

    public string OSPlatformName { get; set; } = null!;

    public RabbitMQDto RabbitMQ { get; set; } = null!;

    public class RabbitMQDto 
    {
        public bool IsHealth { get; set; }
    }
}
