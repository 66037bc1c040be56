/*
 * Exception reporting that an update or insert operation failed, built on MessageHandlerException
 * with a fixed message and no further data.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Interop.UniV3.Data.UniV3;
using Fennotor.Interop.UniV3.Layouts;
using Fennotor.Interop.UniV3.Orders;

using Fennotor.Common.Utils;
using Fennotor.Common.Utils.ObjectExtensions;

namespace Fennotor.Timereg.Data.Imports.MessageHandlers
{
    class UpdateOrInsertFailedException : MessageHandlerException
    {
        public UpdateOrInsertFailedException() : base("An update/insert operation failed.") { }
    }
}
