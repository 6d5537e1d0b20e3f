/*
 * Checks one marking code against the marking service's codes/check endpoint over HTTP and turns
 * the service's answer for that code into a MarkingResponseState. The code is first normalised by
 * MarkingCodeFormater.AddSpecSymbol, and that normalised string is both sent and used to find the
 * matching answer entry by its cis field. Any failure (network, timeout, non-success status,
 * unreadable JSON) is logged and reported as Error for the code instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using KKMCommon.Models;
using KKMLib.FairMark.Helpers;
using KKMLib.FairMark.Models;
using Newtonsoft.Json;
using NLog;

namespace KKMLib.FairMark
{
    /// <summary>
    /// Проверка кодов маркировки через метод codes/check сервиса маркировки (адрес - SocketServerHTTPAddress)
    /// </summary>
    public class MarkChecker : IMarkChecker
    {
        /// <summary>
        /// One static HttpClient serves every instance; the per-call timeout comes from a
        /// CancellationTokenSource rather than from HttpClient.Timeout.
        /// </summary>
        private static readonly HttpClient _Client = new HttpClient();
        private readonly int _TimeoutMs;

        public MarkChecker(int timeoutMs)
        {
            _TimeoutMs = timeoutMs;
        }

        /// <summary>
        /// Shape of the service's JSON reply; the property names are matched to the JSON field
        /// names, so they must stay as they are.
        /// </summary>
        private class CheckAnswer
        {
            public List<CodeAnswer> codes { get; set; }
            public string reqId { get; set; }
            public long reqTimestamp { get; set; }
        }

        private class CodeAnswer
        {
            public string cis { get; set; }
            public bool valid { get; set; }
            public bool found { get; set; }
            public bool utilised { get; set; }
            public bool isBlocked { get; set; }
            public DateTime? expireDate { get; set; }
            public bool sold { get; set; }
            public bool verified { get; set; }
        }

        public async Task<List<ResponseCode>> CheckAsync(string code)
        {
            var codes = new[] { MarkingCodeFormater.AddSpecSymbol(code) };
            try
            {
                var url = AppConstantSettings.AppConstantParameters.SocketServerHTTPAddress.TrimEnd('/') + "/codes/check";
                using var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(new { codes }), Encoding.UTF8, "application/json")
                };
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + TokenExtractor.GetToken());
                // The token is cancelled after _TimeoutMs milliseconds, which makes SendAsync
                // throw, and the call ends in the Error branch.
                using var cts = new CancellationTokenSource(_TimeoutMs);
                using var response = await _Client.SendAsync(request, cts.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var answer = JsonConvert.DeserializeObject<CheckAnswer>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                return codes.Select(x =>
                {
                    // If the reply has no codes list, or no entry with the same cis, item is null
                    // and the state becomes NotFound.
                    var item = answer.codes?.FirstOrDefault(c => c.cis == x);
                    return new ResponseCode { Code = x, State = GetState(item), ReqId = answer.reqId, ReqTimestamp = answer.reqTimestamp };
                }).ToList();
            }
            catch (Exception e)
            {
                LoggerModel.Create(LogLevel.Error, $"Проверка маркировки - ошибка запроса к сервису маркировки: {e.Message}");
                return codes.Select(x => new ResponseCode { Code = x, State = MarkingResponseState.Error }).ToList();
            }
        }

        /// <summary>
        /// The checks run in priority order, so a code that is both blocked and sold reports
        /// Blocked; the expiry date is compared with local time.
        /// </summary>
        private static MarkingResponseState GetState(CodeAnswer item)
        {
            if (item == null || !item.found) return MarkingResponseState.NotFound;
            if (!item.valid) return MarkingResponseState.NotValid;
            if (item.isBlocked) return MarkingResponseState.Blocked;
            if (item.expireDate.HasValue && item.expireDate.Value < DateTime.Now) return MarkingResponseState.Expired;
            if (item.sold) return MarkingResponseState.Sold;
            if (item.utilised) return MarkingResponseState.Utilized;
            return item.verified ? MarkingResponseState.Verified : MarkingResponseState.Success;
        }
    }
}
