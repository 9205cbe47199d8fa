namespace InterSystems.Data.IRISClient.Gateway
{
    /// <summary>
    /// Base of the gateway's services. The gateway calls a service's
    /// "byte[] execute(byte[])" method by reflection.
    /// </summary>
    public class Service
    {
    }
}
