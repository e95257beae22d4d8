using System.Threading.Tasks;

namespace SODA_PLUS_AI_REVIEW.Services
{
    public interface IGrokAPIService
    {
        /// <summary>
        /// Sends one prompt and returns the reply text, taking the API key and endpoint on every
        /// call rather than holding them.
        /// </summary>
        Task<string> SendMessageAsync(string prompt, string apiKey, string endpoint);
    }
}
