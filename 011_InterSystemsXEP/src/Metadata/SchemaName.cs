/*
 * Immutable qualified name split at the last dot into namespace and short name, with the joined
 * full name used for equality and hashing.
 */
using System;

namespace InterSystems.XEP.Metadata
{
    internal class SchemaName
    {
        private readonly string name;
        private readonly string namespc;
        private readonly string full;   // namespc + '.' + name

        internal SchemaName(string name) : this(name, null)
        {
            
        }
        
        internal SchemaName(string name, string namespc)
        {
            if (name == null)
            {
                // A null name gives null name, namespace and full name, and such a name hashes to
                // 0.
                full = this.namespc = this.name = null;
                return;                
            }
            // The last dot splits the name, e.g. "a.b.C" gives namespace "a.b" and name "C"; a
            // dotted name replaces any namespace argument.
            int i = name.LastIndexOf('.');
            if (i < 0)
            {
                this.name = name;
            }
            else
            {
                namespc = name.Substring(0, i);
                this.name = name.Substring(i + 1);
            }
            // An empty namespace, e.g. from ".C" or an empty argument, becomes null so the full
            // name is just the short name.
            if ("".Equals(namespc)) namespc = null;
            this.namespc = namespc;
            full = this.namespc == null ? this.name : this.namespc + "." + this.name;
        }

        public override bool Equals(Object obj)
        {
            if (obj == this) {
                return true;
            }
            // The type must match exactly, so an instance of a subclass never compares equal.
            if (obj.GetType() != typeof(SchemaName)) {
                return false;
            }
            SchemaName schemaName = (SchemaName) obj;
            return full.Equals(schemaName.getFull());
        }

        public override int GetHashCode()
        {
            return full?.GetHashCode() ?? 0;
        }

        internal string GetName()
        {
            return name;
        }

        internal string GetNamespace()
        {
            return namespc;
        }

        internal string getFull()
        {
            return full;
        }
    }
}
