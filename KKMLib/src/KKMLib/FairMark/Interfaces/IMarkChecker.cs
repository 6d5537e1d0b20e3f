/*
 * Declares an asynchronous check of one code string that produces a list of ResponseCode results.
 */
using KKMLib.FairMark.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace KKMLib.FairMark
{
    public interface IMarkChecker
    {
        Task<List<ResponseCode>> CheckAsync(string code);
    }
}
