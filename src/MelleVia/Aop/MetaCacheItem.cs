/*
 * Pairs a type with its MetaMethodInfo array. Both have private setters and are assigned only in
 * the constructor.
 */
using System; 

namespace MelleVia.Aop
{
    public sealed class MetaCacheItem
    {
        public Type Type { get;private set; }

        public MetaMethodInfo  [] Methods { get; private set; }

        public MetaCacheItem(Type type,MetaMethodInfo [] methods)
        {
            this.Type = type;
            this.Methods = methods;
        }
    }
}
