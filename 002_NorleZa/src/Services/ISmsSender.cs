/*
 * Defines an asynchronous contract for sending a text message to a given number.
 */
using System.Threading.Tasks;

namespace NorleZa.Services
{
    public interface ISmsSender
    {
        Task SendSmsAsync(string number, string message);
    }
}
