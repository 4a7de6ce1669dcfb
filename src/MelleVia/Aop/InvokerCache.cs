using System;
using System.Reflection;

namespace MelleVia.Aop
{
    /// <summary>
    /// 本地调用器缓存, filled by <see cref="TypeFactory.CreateGenericInvoker"/>.
    /// </summary>
    public sealed class InvokerCache : Cache<MethodInfo, Func<object, object[], object>>
    {
    }
}
