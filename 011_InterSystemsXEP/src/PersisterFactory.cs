namespace InterSystems.XEP
{
    /// <summary>
    /// Factory for <see cref="EventPersister"/> instances.
    /// </summary>
    public class PersisterFactory
    {
        /// <summary>
        /// Event Protocol Version.
        /// </summary>
        internal const string PROTOCOL_VERSION = "0";

        /// <summary>
        /// Create a new EventPersister with all connection properties set to default.
        /// </summary>
        /// <returns>A new instance of the created <see cref="EventPersister"/> class.</returns>
        public static EventPersister CreatePersister()
        {
            return new EventPersister();
        }
    }
}
