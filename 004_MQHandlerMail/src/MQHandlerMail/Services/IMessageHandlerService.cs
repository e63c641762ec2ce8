/*
 * Contract with paired calls that start and stop a message-handling service.
 */
namespace MQHandlerMail.Services
{
    public interface IMessageHandlerService
    {
        public void StartService();
        public void StopService();
    }
}
