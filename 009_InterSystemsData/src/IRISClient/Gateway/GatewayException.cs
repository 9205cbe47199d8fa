/*
 * Exception type that carries only a message string and is marked Serializable.
 */
namespace InterSystems.Data.IRISClient.Gateway
{
    using System;

    [Serializable]
    public class GatewayException : Exception
    {
        public GatewayException(string msg) : base(msg) {
        }
    }
}
