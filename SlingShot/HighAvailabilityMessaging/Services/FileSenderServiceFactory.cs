/*
 * Builds FileSenderService instances for the file-transfer exchange. Every overload takes the same
 * steps in order. It creates an AutoConnection through ConnectionHelpers from the broker settings,
 * has MQRequisites declare the exchange and queue with ROUTING_KEY on that connection, then builds
 * a PublishingAgent over the same connection, exchange, queue and key. That agent goes to the
 * matching FileSenderService constructor. The overloads differ only in which optional handlers,
 * thread priority and temp directory they accept and forward; one connection serves both the
 * declaration and the publishing.
 */
using System;
using RabbitMQ.Client;
using SlingShot.HighAvailabilityMessaging.Utilities;
using System.Threading;
using SlingShot.HighAvailabilityMessaging.Services.FileTransfer;
using SlingShot.HighAvailabilityMessaging.Agents;

namespace SlingShot.HighAvailabilityMessaging.Services
{
    public static class FileSenderServiceFactory
    {
        /// <summary>
        /// Fixed routing key given to both the declaration and the publisher, so every sender built
        /// here publishes under it.
        /// </summary>
        private static readonly String ROUTING_KEY = "FileTransfer";
		/// <summary>
		/// Used for this class's call logging and also handed to each PublishingAgent, so the
		/// agents log under the same name.
		/// </summary>
		private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger("FileSendingService");
		
        /// <summary>
        /// Minimal overload: only the file-sent handler reaches the service, so part, connect and
        /// disconnect handlers stay null and resume records go to the system temp path; the thread
        /// priority goes to the connection.
        /// </summary>
        public static FileSenderService Create(String brokerHostName,
                                               String brokerUserName,
                                               String brokerPassword,
                                               Int32 brokerPort,
											   String brokerVirtualHost,
                                               String exchangeName,
                                               String queueName,
                                               Int32 filePartSize,
                                               Int32 maxConnectionAttemps,
                                               Int32 reconnectDelay,
                                               ThreadPriority priority,
                                               FileSenderService.OnFileSentDelegate fileSentHandler)
        {
		    // The password is always logged as a fixed mask, never as its value.
		    FunctionLogger.Log(LOG, "FileSenderService.Create", brokerHostName,
                                                               brokerUserName,
                                                               "********",
                                                               brokerPort,
                                                               brokerVirtualHost,
                                                               exchangeName,
                                                               queueName,
                                                               fileSentHandler,
                                                               priority);
			
		
            // The connection helper receives the reconnect limits and the priority; everything
            // built afterwards shares this one connection.
            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(
                                                       brokerHostName,
                                                       brokerUserName,
                                                       brokerPassword,
                                                       brokerPort,
													   brokerVirtualHost,
                                                       maxConnectionAttemps,
                                                       reconnectDelay,
                                                       priority);
       
            // Exchange, queue and routing key given here match those given to the PublishingAgent
            // below.
            FileTransfer.MQRequisites fileServiceRequisites = new FileTransfer.MQRequisites(autoConnection, exchangeName, queueName, ROUTING_KEY);
            // Declaration is requested on the shared connection before the agent is created.
            fileServiceRequisites.Declare();

            PublishingAgent publisher = new PublishingAgent(autoConnection, exchangeName, queueName, LOG, ROUTING_KEY);
  
            // The constructor points the agent's frame-sent and connection callbacks at the new
            // service.
            return new FileSenderService(publisher, fileSentHandler, filePartSize);

        }

        /// <summary>
        /// Adds the part-sent handler; no priority is accepted, so the connection helper is called
        /// without one.
        /// </summary>
        public static FileSenderService Create(String brokerHostName,
                                               String brokerUserName,
                                               String brokerPassword,
                                               Int32 brokerPort,
											   String brokerVirtualHost,
                                               String exchangeName,
                                               String queueName,
                                               Int32 filePartSize,
                                               Int32 maxConnectionAttemps,
                                               Int32 reconnectDelay,
                                               FileSenderService.OnFileSentDelegate fileSentHandler,
                                               FileSenderService.OnPartSentDelegate fileFrameSentHandler)
        {
		    FunctionLogger.Log(LOG, "FileSenderService.Create", brokerHostName,
                                                               brokerUserName,
                                                               "********",
                                                               brokerPort,
                                                               brokerVirtualHost,
                                                               exchangeName,
                                                               queueName,
                                                               filePartSize,
                                                               fileSentHandler,
                                                               fileFrameSentHandler);
			
		
            // Same connection setup as the first overload except that no priority is passed.
            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(
                                                       brokerHostName,
                                                       brokerUserName,
                                                       brokerPassword,
                                                       brokerPort,
													   brokerVirtualHost,
                                                       maxConnectionAttemps,
                                                       reconnectDelay);
       
            FileTransfer.MQRequisites fileServiceRequisites = new FileTransfer.MQRequisites(autoConnection, exchangeName, queueName, ROUTING_KEY);
            fileServiceRequisites.Declare();

            PublishingAgent publisher = new PublishingAgent(autoConnection, exchangeName, queueName, LOG, ROUTING_KEY);
            
            // Connect and disconnect handlers stay null here but can be assigned later through the
            // service's properties.
            return new FileSenderService(publisher, fileSentHandler, filePartSize, fileFrameSentHandler);
        }

        /// <summary>
        /// Adds connect, disconnect and connection-error handlers; the error handler goes to the
        /// AutoConnection while the others go to the service.
        /// </summary>
        public static FileSenderService Create(String brokerHostName,
                                               String brokerUserName,
                                               String brokerPassword,
                                               Int32 brokerPort,
											   String brokerVirtualHost,
                                               String exchangeName,
                                               String queueName,
                                               Int32 filePartSize,
                                               Int32 maxConnectionAttemps,
                                               Int32 reconnectDelay,
                                               FileSenderService.OnFileSentDelegate fileSentHandler,
                                               FileSenderService.OnPartSentDelegate fileFrameSentHandler,
                                               FileSenderService.OnConnectDelegate connectHandler,
                                               FileSenderService.OnDisconnectDelegate disconnectHandler,
                                               AutoConnection.ConnectionErrorDelegate connectionErrorHandler)
        {
		    FunctionLogger.Log(LOG, "FileSenderService.Create", brokerHostName,
                                                               brokerUserName,
                                                               "********",
                                                               brokerPort,
                                                               brokerVirtualHost,
                                                               exchangeName,
                                                               queueName,
                                                               filePartSize,
                                                               fileSentHandler,
                                                               fileFrameSentHandler);
			
		
            // The connection-error handler is handed to the connection helper, not to the service.
            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(
                                                       brokerHostName,
                                                       brokerUserName,
                                                       brokerPassword,
                                                       brokerPort,
													   brokerVirtualHost,
                                                       maxConnectionAttemps,
                                                       reconnectDelay,
                                                       connectionErrorHandler);
       
            FileTransfer.MQRequisites fileServiceRequisites = new FileTransfer.MQRequisites(autoConnection, exchangeName, queueName, ROUTING_KEY);
            fileServiceRequisites.Declare();

            PublishingAgent publisher = new PublishingAgent(autoConnection, exchangeName, queueName, LOG, ROUTING_KEY);
            
            // Forwards all four service handlers; with no temp directory the service uses the
            // system temp path.
            return new FileSenderService(publisher,
                                         fileSentHandler, 
                                         filePartSize, 
                                         fileFrameSentHandler, 
                                         connectHandler, 
                                         disconnectHandler);
        }

        /// <summary>
        /// Same as the previous overload plus a thread priority, which is passed to the connection
        /// helper together with the error handler.
        /// </summary>
        public static FileSenderService Create(String brokerHostName,
                                               String brokerUserName,
                                               String brokerPassword,
                                               Int32 brokerPort,
											   String brokerVirtualHost,
                                               String exchangeName,
                                               String queueName,
                                               Int32 filePartSize,
                                               Int32 maxConnectionAttemps,
                                               Int32 reconnectDelay,
                                               ThreadPriority priority,
                                               FileSenderService.OnFileSentDelegate fileSentHandler,
                                               FileSenderService.OnPartSentDelegate fileFrameSentHandler,
                                               FileSenderService.OnConnectDelegate connectHandler,
                                               FileSenderService.OnDisconnectDelegate disconnectHandler,
                                               AutoConnection.ConnectionErrorDelegate connectionErrorHandler)
        {
		    FunctionLogger.Log(LOG, "FileSenderService.Create", brokerHostName,
                                                               brokerUserName,
                                                               "********",
                                                               brokerPort,
                                                               brokerVirtualHost,
                                                               exchangeName,
                                                               queueName,
                                                               filePartSize,
                                                               fileSentHandler,
                                                               fileFrameSentHandler,
                                                               priority);
			
		
            // Both the priority and the error handler reach the connection helper here.
            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(
                                                       brokerHostName,
                                                       brokerUserName,
                                                       brokerPassword,
                                                       brokerPort,
													   brokerVirtualHost,
                                                       maxConnectionAttemps,
                                                       reconnectDelay,
                                                       priority,
                                                       connectionErrorHandler);
       
            FileTransfer.MQRequisites fileServiceRequisites = new FileTransfer.MQRequisites(autoConnection, exchangeName, queueName, ROUTING_KEY);
            fileServiceRequisites.Declare();

            PublishingAgent publisher = new PublishingAgent(autoConnection, exchangeName, queueName, LOG, ROUTING_KEY);
            
            return new FileSenderService(publisher,
                                         fileSentHandler,
                                         filePartSize,
                                         fileFrameSentHandler,
                                         connectHandler,
                                         disconnectHandler);
        }
        /// <summary>
        /// Adds a temp directory for the resume records. The service constructor checks it last,
        /// after the connection is created and the declaration requested: null or empty selects the
        /// system temp path, and a non-empty path to a missing directory throws
        /// DirectoryNotFoundException out of Create.
        /// </summary>
        public static FileSenderService Create(String brokerHostName,
                                               String brokerUserName,
                                               String brokerPassword,
                                               Int32 brokerPort,
											   String brokerVirtualHost,
                                               String exchangeName,
                                               String queueName,
                                               Int32 filePartSize,
                                               String tempDirectory,
                                               Int32 maxConnectionAttemps,
                                               Int32 reconnectDelay,
                                               FileSenderService.OnFileSentDelegate fileSentHandler,
                                               FileSenderService.OnPartSentDelegate fileFrameSentHandler,
                                               FileSenderService.OnConnectDelegate connectHandler,
                                               FileSenderService.OnDisconnectDelegate disconnectHandler,
                                               AutoConnection.ConnectionErrorDelegate connectionErrorHandler)
        {
		    FunctionLogger.Log(LOG, "FileSenderService.Create", brokerHostName,
                                                               brokerUserName,
                                                               "********",
                                                               brokerPort,
                                                               brokerVirtualHost,
                                                               exchangeName,
                                                               queueName,
                                                               filePartSize,
                                                               fileSentHandler,
                                                               fileFrameSentHandler);
			
		
            // Connection setup matches the overload taking a connection-error handler without a
            // priority.
            AutoConnection autoConnection = ConnectionHelpers.CreateAutoConnection(
                                                       brokerHostName,
                                                       brokerUserName,
                                                       brokerPassword,
                                                       brokerPort,
													   brokerVirtualHost,
                                                       maxConnectionAttemps,
                                                       reconnectDelay,
                                                       connectionErrorHandler);
       
            FileTransfer.MQRequisites fileServiceRequisites = new FileTransfer.MQRequisites(autoConnection, exchangeName, queueName, ROUTING_KEY);
            fileServiceRequisites.Declare();

            PublishingAgent publisher = new PublishingAgent(autoConnection, exchangeName, queueName, LOG, ROUTING_KEY);
            
            // The temp directory is passed on unchanged for the constructor to check.
            return new FileSenderService(publisher,
                                         fileSentHandler,
                                         filePartSize,
                                         fileFrameSentHandler,
                                         connectHandler,
                                         disconnectHandler,
                                         tempDirectory);
        }
    }
}
