namespace MelleVia.Aop
{
    /// <summary>
    /// 过滤接口
    /// </summary>
    public interface IDecoratorFilter
    {
        /// <summary>
        /// 执行方法
        /// </summary>
        System.Func<object, object[], object> Execute(DecoratorContext context);
    }
}
