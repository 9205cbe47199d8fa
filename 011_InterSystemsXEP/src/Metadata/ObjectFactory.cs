/*
 * Container factory that creates instances of one fixed Type through its parameterless constructor
 * via Activator and reports that Type.
 */
using System;

namespace InterSystems.XEP.Metadata
{
    internal class ObjectFactory : ContainerFactory
    {
        private Type type;
        
        internal ObjectFactory(Type type)
        {
            this.type = type;
        }

        public object CreateInstance()
        {
            return Activator.CreateInstance(type);
        }

        public Type GetCSClass()
        {
            return type;
        }
    }
}
