/*
 * Event arguments that pass a printed order and its fiscal data.
 */
using KKMCommon.Messages;
using System;

namespace KKMLib.Logic
{
    public class PrintArgs : EventArgs
    {
        public KkmPrint Order;
        public CheckFiscalData FD;
    }
}
