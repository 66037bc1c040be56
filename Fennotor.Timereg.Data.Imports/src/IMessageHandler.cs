using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Timereg.Data.Imports
{
    /// <summary>
    /// Interface for uniml message handling class.
    /// </summary>
    public interface IMessageHandler
    {
        /// <summary>
        /// The Uni connection.
        /// </summary>
        IUniClientConnection Connection { get; set; }

        /// <summary>
        /// Parameter from the config file to the message handler class.
        /// The implementing class should check if a valid instance parameter is set
        /// in the call to <see cref="Setup"/>.
        /// </summary>
        object InstanceParameter { get; set; }

        /// <summary>
        /// Setup the message handler. Called when the message handler instance has been constructed
        /// and properties like <see cref="Connection"/> and <see cref="InstanceParameter"/> are set.
        /// The Setup method is often used to setup DB connections and database context classes
        /// like GlobalInfoDbContext.
        /// </summary>
        void Setup();

        /// <summary>
        /// Handle an incoming Uni message.
        /// </summary>
        /// <param name="type">The message type.</param>
        /// <param name="data">The message data.</param>
        /// <param name="parameter">Optional parameter.</param>
        /// <returns>
        /// Return true if this message handler can handle the incoming message.
        /// Returning false will cause the UniMl service to ignore this message handler.
        /// </returns>
        bool Handle(int type, object data, object parameter = null);
    }
}
