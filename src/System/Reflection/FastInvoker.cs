using System;
using System.Reflection.Emit;

namespace System.Reflection
{
    /// <summary>
    /// 快速调用器
    /// </summary>
    public static class FastInvoker
    {
        /// <summary>
        /// Emits a <see cref="FastInvokeHandler"/> that calls <paramref name="method"/>: each argument is converted to its
        /// declared type, a value-type result is boxed and void gives null. A static method takes no target.
        /// </summary>
        /// <param name="method">方法信息</param>
        /// <param name="directCall">true: a non-virtual call, so the target's overrides of the method are passed by</param>
        public static FastInvokeHandler GetFastInvoker(this MethodInfo method, bool directCall)
        {
            var objectType = typeof(object);
            var codeGenerator = new CodeGenerator();
            codeGenerator.BeginMethod("invoke_" + method.Name, typeof(FastInvokeHandler));

            if (!method.IsStatic)
            {
                codeGenerator.Ldarg(0);
                codeGenerator.ConvertValue(objectType, method.DeclaringType);
            }
            var ps = method.GetParameters();
            for (int i = 0; i < ps.Length; i++)
            {
                codeGenerator.Ldarg(1);
                codeGenerator.Ldc(i);
                codeGenerator.Ldelem(objectType);
                codeGenerator.ConvertValue(objectType, ps[i].ParameterType);
            }
            codeGenerator.Call(method, directCall || !method.IsVirtual);

            if (method.ReturnType == typeof(void))
            {
                codeGenerator.Ldnull();
            }
            else if (method.ReturnType.IsValueType)
            {
                codeGenerator.Box(method.ReturnType);
            }
            codeGenerator.Ret();

            return (FastInvokeHandler)codeGenerator.EndMethod();
        }
    }
}
