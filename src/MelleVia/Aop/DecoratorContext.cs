/*
 * Carries one decorated call to a decorator filter: the invoker to wrap, the object the call runs
 * on, and the boxed argument array. All three are set once in the constructor, and the private
 * setters keep them read-only to callers.
 */
using System;

namespace MelleVia.Aop
{
    /// <summary>
    /// 自动装饰器上下文
    /// </summary>
    public sealed class DecoratorContext
    {
        private Func<object, object[], object> m_Invoker;
        private object m_Instanse;
        private object[] m_Parameters;

        /// <summary>
        /// 获取或者设置 执行对象
        /// </summary>
        public Func<object, object[], object> Invoker
        {
            get { return m_Invoker; }
            private set { m_Invoker = value; }
        }
        /// <summary>
        /// 获取或者设置 当前实例
        /// </summary>
        public object Instanse
        {
            get { return m_Instanse; }
            private set { m_Instanse = value; }
        }
        /// <summary>
        /// 获取或者设置 方法运行时参数
        /// </summary>
        public object[] Parameters
        {
            get { return m_Parameters; }
            private set { m_Parameters = value; }
        }

        /// <summary>
        /// TypeFactory's emitted code builds one of these per filter and passes the invoker built
        /// so far, so each filter sees the previous filter's result rather than the raw method.
        /// </summary>
        public DecoratorContext(Func<object, object[], object> invoker, object instanse, object[] parameters)
        {
            Invoker = invoker;//当前装饰器的nativeInvoker
            Instanse = instanse;
            Parameters = parameters;
        }
    }
}
