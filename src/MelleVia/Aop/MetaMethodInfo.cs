/*
 * Pairs one reflected method with its decorator filters, already in the order TypeFactory applies
 * them; the constructor sets both once.
 */
using System.Reflection;

namespace MelleVia.Aop
{
    public sealed class MetaMethodInfo
    {
        private MethodInfo m_Method;
        private IDecoratorFilter[] m_Filters;

        public MethodInfo Method
        {
            get { return m_Method; }
            private set { m_Method = value; }
        }
        public IDecoratorFilter[] Filters
        {
            get { return m_Filters; }
            private set { m_Filters = value; }
        }

        public MetaMethodInfo(MethodInfo method, IDecoratorFilter[] filters)
        {
            Method = method;
            Filters = filters;
        }
    }
}
