using System;

namespace BelreNor
{
    /// <summary>Il broker ha rifiutato le credenziali (CONNACK 4 o 5).</summary>
    public class MqttBrokerAuthRejectedException : Exception
    {
        public MqttBrokerAuthRejectedException(string message) : base(message) { }
    }
}
