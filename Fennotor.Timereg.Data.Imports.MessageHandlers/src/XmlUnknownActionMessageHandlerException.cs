/*
 * Exception thrown by HandleAction when an Action's Type is neither OrderClose nor OrderPublish,
 * quoting that type.
 */
using System;

namespace Fennotor.Timereg.Data.Imports.MessageHandlers
{
    class XmlUnknownActionMessageHandlerException : MessageHandlerException
    {
        public XmlUnknownActionMessageHandlerException(String actionName)
            : base("Unknown action type '" + actionName + "' encountered.")
        {
        }
    }
}
