// Stand-in for the client of the vendor's trial server (not available): like a licence server
// that refuses, it never gives a trial start date, so TrialManager falls back to its own.
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace WindowTop.Managers.WindowTopClient
{
    public static class WindowTopClient
    {
        /// <summary>
        /// Asks when the trial of this computer started; always refused.
        /// </summary>
        public static Task<DateTime> RequestTrialRegisterTimeAsync(string computerId)
        {
            return Task.FromException<DateTime>(new HttpRequestException(
                $"The trial server refused the request for computer {computerId}", null, HttpStatusCode.Forbidden));
        }
    }
}
