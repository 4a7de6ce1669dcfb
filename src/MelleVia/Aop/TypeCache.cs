using System;

namespace MelleVia.Aop
{
    /// <summary>
    /// 目标类型的创建者缓存, filled by <see cref="TypeFactory.CreateTypeInvoker"/>.
    /// </summary>
    public sealed class TypeCache : Cache<Type, Func<object>>
    {
    }
}
