/*
 * Event arguments that carry a single decimal amount to subscribers.
 */
using System;

namespace KKMLib.Logic
{
    public class ZReportArgs : EventArgs
    {
        public decimal Amount;
    }
}
