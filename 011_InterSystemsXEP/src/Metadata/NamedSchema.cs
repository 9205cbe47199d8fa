/*
 * Base for schemas that carry a name and server-side class metadata. It holds the name, finality
 * flag, import timestamp, server class name, signature, superclass list, container factory and
 * container type. Its getters and setters cover the factory and the superclass list, and a named
 * schema never reports itself as primitive.
 */
using InterSystems.Data.IRISClient.List;

namespace InterSystems.XEP.Metadata
{
    internal abstract class NamedSchema : AbstractSchema
    {
        /// <summary>
        /// Only the name is readonly; the factory and superclass list can be replaced after
        /// construction through the setters.
        /// </summary>
        internal readonly SchemaName name;
        internal bool isFinal;
        internal string importTimestamp;
        internal string serverClassname;
        internal string signature;
        internal string superClasses;
        internal ContainerFactory containerFactory;
        internal string containerType;

        internal NamedSchema(SchemaType type, SchemaName name, bool isFinal, string importTimestamp, string serverClassname, string signature, string superClasses, ContainerFactory containerFactory, string containerType) 
            : base(type)
        {
            this.name = name;
            this.isFinal = isFinal;
            this.importTimestamp = importTimestamp;
            this.serverClassname = serverClassname;
            this.signature = signature;
            this.superClasses = superClasses;
            this.containerFactory = containerFactory;
            this.containerType = containerType;
        }

        internal override bool IsPrimitive()
        {
            return false;
        }
        
        internal override ContainerFactory GetContainerFactory()
        {
            return containerFactory;
        }

        internal override void SetContainerFactory(ContainerFactory containerFactory)
        {
            this.containerFactory = containerFactory;
        }

        internal override string GetSuperClasses()
        {
            return superClasses;
        }

        internal override void SetSuperClasses(string superClasses)
        {
            this.superClasses = superClasses;
        }
    }
}
