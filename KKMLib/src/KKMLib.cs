/*
 * Declares a delegate type for callbacks that take one string and return nothing.
 */
using BarcodeLib;
using System.Drawing.Printing;
using KKMCommon;
using QRCoder;
using NLog;
using System.Printing;

using Atol.Drivers10.Fptr;
using System.Security.Cryptography.X509Certificates;

namespace KKMLib
{
    public delegate void KKMLibEventHandler(string a_text);


}
