/*
 * Exception naming a parameter and its element, raised when a required value is absent or fails
 * validation, such as SqlCondition.
 */
using System;

namespace Fennotor.Timereg.Data.Imports.MessageHandlers
{
    class XmlRequiredParameterMissingOrInvalidException : MessageHandlerException
    {
        public XmlRequiredParameterMissingOrInvalidException(System.Xml.Linq.XElement element, String parameterName)
            : base("Required parameter '" + parameterName + "' missing or invalid on element: '" + element.Name + "'.")
        {
        }
    }
}
