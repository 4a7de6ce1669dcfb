using System;
using System.Linq;

namespace System.Reflection.Emit
{
    /// <summary>
    /// Emits IL into a method of a <see cref="TypeBuilder"/> or into a <see cref="DynamicMethod"/>.
    /// </summary>
    public class CodeGenerator
    {
        private ILGenerator ilGen;
        private MethodBuilder methodBuilder;
        private DynamicMethod dynamicMethod;
        private Type delegateType;

        /// <summary>
        /// 获取 当前方法
        /// </summary>
        public MethodInfo CurrentMethod
        {
            get { return methodBuilder; }
        }

        /// <summary>
        /// Emits into a <see cref="DynamicMethod"/> started by <see cref="BeginMethod"/>.
        /// </summary>
        public CodeGenerator()
        {
        }

        /// <summary>
        /// Defines the method on <paramref name="typeBuilder"/> and emits into its body.
        /// </summary>
        public CodeGenerator(TypeBuilder typeBuilder, string name, MethodAttributes attributes, CallingConventions callingConvention, Type returnType, Type[] parameterTypes)
        {
            methodBuilder = typeBuilder.DefineMethod(name, attributes, callingConvention, returnType, parameterTypes);
            ilGen = methodBuilder.GetILGenerator();
        }

        /// <summary>
        /// Starts a <see cref="DynamicMethod"/> with the signature of the delegate type's Invoke.
        /// </summary>
        /// <param name="name">方法名</param>
        /// <param name="delegateType">委托类型</param>
        public void BeginMethod(string name, Type delegateType)
        {
            var invoke = delegateType.GetMethod("Invoke");
            var parameterTypes = invoke.GetParameters().Select(e => e.ParameterType).ToArray();
            // skipVisibility lets the body make non-virtual calls to methods of other types.
            dynamicMethod = new DynamicMethod(name, invoke.ReturnType, parameterTypes, typeof(CodeGenerator).Module, true);
            this.delegateType = delegateType;
            ilGen = dynamicMethod.GetILGenerator();
        }

        /// <summary>
        /// Finishes the <see cref="DynamicMethod"/> and returns it as a delegate of the type given to <see cref="BeginMethod"/>.
        /// </summary>
        public Delegate EndMethod()
        {
            return dynamicMethod.CreateDelegate(delegateType);
        }

        public Label DefineLabel()
        {
            return ilGen.DefineLabel();
        }

        public void MarkLabel(Label label)
        {
            ilGen.MarkLabel(label);
        }

        public LocalBuilder DeclareLocal(Type type)
        {
            return ilGen.DeclareLocal(type);
        }

        public void Ldloc(LocalBuilder local)
        {
            ilGen.Emit(OpCodes.Ldloc, local);
        }

        public void Stloc(LocalBuilder local)
        {
            ilGen.Emit(OpCodes.Stloc, local);
        }

        public void Ldarg(int index)
        {
            ilGen.Emit(OpCodes.Ldarg, (short)index);
        }

        public void Ldc(int value)
        {
            ilGen.Emit(OpCodes.Ldc_I4, value);
        }

        public void Ldnull()
        {
            ilGen.Emit(OpCodes.Ldnull);
        }

        public void Ldstr(string value)
        {
            ilGen.Emit(OpCodes.Ldstr, value);
        }

        public void Ldtoken(Type type)
        {
            ilGen.Emit(OpCodes.Ldtoken, type);
        }

        /// <summary>
        /// 调用方法: virtual methods through callvirt, static and non-virtual ones through call.
        /// </summary>
        public void Call(MethodInfo methodInfo)
        {
            Call(methodInfo, !methodInfo.IsVirtual);
        }

        /// <summary>
        /// 调用方法
        /// </summary>
        /// <param name="methodInfo">方法信息</param>
        /// <param name="nonVirtual">true: call, which runs this very method even on a subclass that overrides it; false: callvirt</param>
        public void Call(MethodInfo methodInfo, bool nonVirtual)
        {
            ilGen.Emit(nonVirtual ? OpCodes.Call : OpCodes.Callvirt, methodInfo);
        }

        public void New(ConstructorInfo constructorInfo)
        {
            ilGen.Emit(OpCodes.Newobj, constructorInfo);
        }

        public void NewArray(Type elementType, int length)
        {
            Ldc(length);
            ilGen.Emit(OpCodes.Newarr, elementType);
        }

        public void Stelem(Type elementType)
        {
            ilGen.Emit(OpCodes.Stelem, elementType);
        }

        public void Ldelem(Type elementType)
        {
            ilGen.Emit(OpCodes.Ldelem, elementType);
        }

        /// <summary>
        /// Loads the length of the array on the stack as an int32.
        /// </summary>
        public void Ldlen()
        {
            ilGen.Emit(OpCodes.Ldlen);
            ilGen.Emit(OpCodes.Conv_I4);
        }

        public void Box(Type type)
        {
            ilGen.Emit(OpCodes.Box, type);
        }

        /// <summary>
        /// Converts the reference on the stack from <paramref name="source"/> to <paramref name="target"/>:
        /// unboxes a value type, casts a reference type.
        /// </summary>
        public void ConvertValue(Type source, Type target)
        {
            if (target.IsAssignableFrom(source))
            {
                return;
            }
            ilGen.Emit(target.IsValueType ? OpCodes.Unbox_Any : OpCodes.Castclass, target);
        }

        public void Add()
        {
            ilGen.Emit(OpCodes.Add);
        }

        public void Br(Label label)
        {
            ilGen.Emit(OpCodes.Br, label);
        }

        public void Blt(Label label)
        {
            ilGen.Emit(OpCodes.Blt, label);
        }

        public void Pop()
        {
            ilGen.Emit(OpCodes.Pop);
        }

        public void Ret()
        {
            ilGen.Emit(OpCodes.Ret);
        }
    }
}
