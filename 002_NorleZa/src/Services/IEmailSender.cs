/*
 * Defines an asynchronous contract for sending a subject and message body to an email address.
 */
using System.Threading.Tasks;

namespace NorleZa.Services
{
    public interface IEmailSender
    {
        Task SendEmailAsync(string email, string subject, string message);
    }
}
