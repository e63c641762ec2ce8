/*
 * Contract for sending a message, given as one string, asynchronously.
 */
namespace MQHandlerMail.Services;

using System.Threading.Tasks;

public interface IMailClientService
{
    Task SendMessageAsync(string message);
}
