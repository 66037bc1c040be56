/*
 * Exception raised when a number series returns a negative value instead of a new name ID;
 * HandleContactElement throws it in that case.
 */
using System.Linq;

using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Interop.UniV3.Data.UniV3;
using Fennotor.Interop.UniV3.Layouts;
using Fennotor.Interop.UniV3.Orders;

using Fennotor.Common.Utils;
using Fennotor.Common.Utils.ObjectExtensions;

namespace Fennotor.Timereg.Data.Imports.MessageHandlers
{
    class ErrorGettingFreeNameIdException : MessageHandlerException
    {
        public ErrorGettingFreeNameIdException()
            : base("Failed to get a new name ID from the number series.")
        {
        }
    }
}
