/*
 * Exception type for a missing configuration key, with an optional message.
 */
using System;

namespace CompactFrameworkTransportManager.RabbitMQClient
{
    public class ConfigKeyNotFound : Exception
    {
        public ConfigKeyNotFound() { }
        public ConfigKeyNotFound(string message) : base(message) { }
    }
}
