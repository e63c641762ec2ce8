/*
 * Carries the healthcheck response: overall health, the OS platform name and the RabbitMQ
 * connection health.
 */
namespace MQHandlerLoodsmanAgent.DTO;

public class HealthCheckDto
{
    public bool IsHealth { get; set; }
    public string OSPlatformName { get; set; }

    public RabbitMQDto RabbitMQ { get; set; }

    public class RabbitMQDto
    {
        public bool IsHealth { get; set; }
    }
}
