/*
 * Gateway service whose execute hands back the very array it received.
 */
namespace InterSystems.Data.IRISClient.Gateway
{
    public class Benchmark : Service
    {
        public Benchmark() { }

        public byte[] execute(byte[] args)
        {
            return args;
        }
    }
}
