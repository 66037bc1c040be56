using System;
using System.Xml.Linq;

using Fennotor.Interop.UniV3.UserConnections;

using Fennotor.Common.Utils;
using Fennotor.Common.Utils.ObjectExtensions;

namespace Fennotor.Timereg.Data.Imports.MessageHandlers
{
    public abstract class MessageHandler : IMessageHandler
    {
        public IUniClientConnection Connection { get; set; }
        public Object InstanceParameter { get; set; }

        /// <summary>
        /// Fetch an XML element attribute from the parent element.
        /// </summary>
        /// <param name="parentElement">The parent element to search in for the element parameter.</param>
        /// <param name="parameterName">The parameter name to look for.</param>
        /// <param name="required">Whether the parameter is required to be present on the parent element.</param>
        /// <param name="defaultValue">The default value to use in case the parameter isn't set.</param>
        protected Object GetAttribute(XElement parentElement, string parameterName, bool required = false, Object defaultValue = null)
        {
            XAttribute parameterElement = parentElement.Attribute(parameterName);
            if (parameterElement == null)
            {
                if (required)
                    throw new ParameterNotFoundMessageHandlerException(parameterName);
                return defaultValue;
            }

            return parameterElement.Value;
        }

        /// <summary>
        /// Generic get attribute returning a strongly typed empty value by default.
        /// </summary>
        protected T GetAttribute<T>(XElement parentElement, string parameterName, bool required = false, T defaultValue = default(T))
        {
            Object result = GetAttribute(parentElement, parameterName, required, (Object)defaultValue);
            try
            {
                return result.To<T>();
            }
            catch (FormatException) { }
            return defaultValue;
        }

        /// <summary>
        /// Fetch an XML element child element from the parent element.
        /// </summary>
        /// <param name="parentElement">The parent element to search in for the element parameter.</param>
        /// <param name="parameterName">The parameter name to look for.</param>
        /// <param name="required">Whether the parameter is required to be present on the parent element.</param>
        /// <param name="defaultValue">The default value to use in case the parameter isn't set.</param>
        protected Object GetElement(XElement parentElement, string parameterName, bool required = false, Object defaultValue = null)
        {
            XElement parameterElement = parentElement.Element(parameterName);
            if (parameterElement == null)
            {
                if (required)
                    throw new ParameterNotFoundMessageHandlerException(parameterName);
                return defaultValue;
            }

            return parameterElement.Value;
        }

        /// <summary>
        /// Generic get element returning a strongly typed empty value by default.
        /// </summary>
        protected T GetElement<T>(XElement parentElement, string parameterName, bool required = false, T defaultValue = default(T))
        {
            Object result = GetElement(parentElement, parameterName, required, (Object)defaultValue);
            try
            {
                return result.To<T>();
            }
            catch (FormatException) { }
            return defaultValue;
        }

        /// <summary>
        /// Provide any setup logic necessary before running Handle. Useful for updating settings
        /// before many message handles.
        /// </summary>
        public abstract void Setup();

        /// <summary>
        /// Handle a message.
        /// </summary>
        public abstract bool Handle(int type, Object data, Object parameter = null);
    }
}
