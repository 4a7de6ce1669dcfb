/*
 * Builds a type from rawType at run time and emits a body for each virtual method that carries
 * decorator filters, then hands out cached creators and instances of that type. Each emitted body
 * finds its method's MethodInfo and metadata by reflection, gets a cached invoker for it, and
 * boxes the arguments into an object array. It then passes the invoker through each filter in
 * turn, and each filter's Execute result replaces the invoker. The final invoker is called with
 * this and the arguments, and its object result is dropped, left as is or converted to the
 * declared return type. CreateInstanse goes through CreateTypeInvoker, which calls CreateType only
 * on a cache miss.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace MelleVia.Aop
{
    /// <summary>
    /// 自动创建类型工厂类
    /// </summary>
    public static class TypeFactory
    {
        /// <summary>
        /// One builder is shared by every CreateType call.
        /// </summary>
        private static DynamicTypeBuilder builder = new DynamicTypeBuilder();

        /// <summary>
        /// 根据 rawType 的方法与过滤器创建对应的 <see cref="Type"/> 类型
        /// </summary>
        /// <param name="rawType">目标类</param>
        /// <returns>生成的目标类型</returns>
        public static Type CreateType(Type rawType)
        {
            var typeBuilder = builder.CreateTypeBuilder(rawType);

            // Metadata comes through MetaCache, so the emitted code, which calls MetaCache.Get on
            // the same type at run time, gets the cached entry with the same filter arrays.
            var typeInfo = MetaCache.Get(rawType);

            foreach (var methodInfo in typeInfo.Methods)
            {
                // Only a virtual method with at least one filter gets a body here; a non-virtual
                // method with filters, or a virtual one with none, is skipped.
                if (!methodInfo.Method.IsVirtual || methodInfo.Filters == null || methodInfo.Filters.Length == 0)
                {
                    continue;
                }

                var codeGenerator = builder.CreateMethodCodeGenerator(typeBuilder, methodInfo.Method);

                var ps = methodInfo.Method.GetParameters();
                var forCondition = codeGenerator.DefineLabel();
                var forStart = codeGenerator.DefineLabel();
                // Locals hold the values the emitted body works with, and each method gets its own
                // set from its own generator.
                var rawTypeLocal = codeGenerator.DeclareLocal(typeType);
                var methodInfoLocal = codeGenerator.DeclareLocal(methodInfoType);
                var typeArrayLocal = codeGenerator.DeclareLocal(typeArrayType);
                var typeInfoLocal = codeGenerator.DeclareLocal(metaCacheItemType);
                var metaMethodInfoLocal = codeGenerator.DeclareLocal(metaMethodInfoType);
                var nativeInvokerLocal = codeGenerator.DeclareLocal(genericInvokerType);
                var parametersLocal = codeGenerator.DeclareLocal(objectArrayType);
                var filtersLocal = codeGenerator.DeclareLocal(iDecoratorFilterArrayType);
                var filterLocal = codeGenerator.DeclareLocal(iDecoratorFilterType);
                var iLocal = codeGenerator.DeclareLocal(int32Type);

                #region func GetFilters... & CreateGenericInvoker...

                // rawType is baked in as a metadata token and turned back into a Type at run time
                // by Type.GetTypeFromHandle.
                codeGenerator.Ldtoken(rawType);
                codeGenerator.Call(getTypeFromHandleMethodInfo);
                codeGenerator.Stloc(rawTypeLocal);

                // This Type[] of declared parameter types lets GetMethod pick this exact overload;
                // for (int, string) it holds typeof(int) and typeof(string).
                codeGenerator.NewArray(typeType, ps.Length);
                codeGenerator.Stloc(typeArrayLocal);
                for (int j = 0; j < ps.Length; j++)
                {
                    codeGenerator.Ldloc(typeArrayLocal);
                    codeGenerator.Ldc(j);
                    codeGenerator.Ldtoken(ps[j].ParameterType);
                    codeGenerator.Call(getTypeFromHandleMethodInfo);
                    codeGenerator.Stelem(typeType);//System.Type[]
                }

                codeGenerator.Ldloc(rawTypeLocal);
                codeGenerator.Ldstr(methodInfo.Method.Name);
                codeGenerator.Ldloc(typeArrayLocal);
                codeGenerator.Call(getMethodMethodInfo);
                codeGenerator.Stloc(methodInfoLocal);

                // On every call the body fetches the MetaCacheItem and finds the entry whose
                // Method equals the MethodInfo just found, so it uses the filters CreateType saw.
                codeGenerator.Ldloc(rawTypeLocal);
                codeGenerator.Call(metaCacheGetMethodInfo);
                codeGenerator.Stloc(typeInfoLocal);
                codeGenerator.Ldloc(typeInfoLocal);
                codeGenerator.Call(metaCacheItemMethodsGetMethodInfo);
                codeGenerator.Ldloc(methodInfoLocal);
                codeGenerator.Call(findMetaMethodInfoMethodInfo);
                codeGenerator.Stloc(metaMethodInfoLocal);

                // CreateGenericInvoker caches per MethodInfo, so the invoker is built on the first
                // call and reused after that.
                codeGenerator.Ldloc(metaMethodInfoLocal);
                codeGenerator.Call(metaMethodInfoMethodGetMethodInfo);
                codeGenerator.Call(createGenericInvokerMethodInfo);
                codeGenerator.Stloc(nativeInvokerLocal);

                // Arguments are copied starting at Ldarg(1) because argument 0 is this, and value
                // types are boxed to fit object[]. This single array goes to every filter's
                // context and to the final call, so any element a filter changes reaches the
                // method.
                codeGenerator.NewArray(objectType, ps.Length);
                codeGenerator.Stloc(parametersLocal);
                for (int j = 0; j < ps.Length; j++)
                {
                    codeGenerator.Ldloc(parametersLocal);
                    codeGenerator.Ldc(j);
                    codeGenerator.Ldarg(j + 1);
                    if (ps[j].ParameterType.IsValueType)//值类型装箱
                    {
                        codeGenerator.Box(ps[j].ParameterType);
                    }
                    codeGenerator.Stelem(objectType);//object[]
                }

                // Filters come from the metadata entry, already in the reversed order MetaCache
                // stored.
                codeGenerator.Ldloc(metaMethodInfoLocal);
                codeGenerator.Call(metaMethodInfoFiltersGetMethodInfo);
                codeGenerator.Stloc(filtersLocal);

                #endregion

                #region for ( IDecoratorFilter filter in filters ) { nativeInvoker = filter.Execute( new DecoratorContext( nativeInvoker, this, parameters ) ); }

                // The loop jumps to its condition first, so an empty filter array would run no
                // iteration.
                codeGenerator.Ldc(0);
                codeGenerator.Stloc(iLocal);
                codeGenerator.Br(forCondition);

                codeGenerator.MarkLabel(forStart);
                codeGenerator.Ldloc(filtersLocal);
                codeGenerator.Ldloc(iLocal);
                codeGenerator.Ldelem(iDecoratorFilterType);
                codeGenerator.Stloc(filterLocal);

                // The filter is pushed first, then the three constructor arguments; New consumes
                // those three and leaves the context for Execute.
                codeGenerator.Ldloc(filterLocal);

                codeGenerator.Ldloc(nativeInvokerLocal);
                codeGenerator.Ldarg(0);
                codeGenerator.Ldloc(parametersLocal);
                codeGenerator.New(decoratorContextConstructorInfo);

                // Execute's result replaces the invoker: with stored filters [B, A], A's Execute
                // receives B's result, and A's result is what gets called.
                codeGenerator.Call(iDecoratorFilterExecuteMethodInfo);
                codeGenerator.Stloc(nativeInvokerLocal);

                codeGenerator.Ldloc(iLocal);
                codeGenerator.Ldc(1);
                codeGenerator.Add();
                codeGenerator.Stloc(iLocal);


                // Keeps looping while i < filters.Length.
                codeGenerator.MarkLabel(forCondition);
                codeGenerator.Ldloc(iLocal);
                codeGenerator.Ldloc(filtersLocal);
                codeGenerator.Ldlen();
                codeGenerator.Blt(forStart);
                #endregion

                #region result = nativeInvoker( this, paramters ); return result;

                // The final invoker runs with this and the shared argument array and leaves an
                // object on the stack.
                codeGenerator.Ldloc(nativeInvokerLocal);
                codeGenerator.Ldarg(0);
                codeGenerator.Ldloc(parametersLocal);
                codeGenerator.Call(genericInvokerInvokeMethodInfo);

                //只返回Object
                if (methodInfo.Method.ReturnType != voidType && methodInfo.Method.ReturnType != objectType)
                {
                    // For a return type other than object or void, the object result is converted
                    // to the declared return type.
                    codeGenerator.ConvertValue(objectType, methodInfo.Method.ReturnType);
                }
                else if (methodInfo.Method.ReturnType == voidType)
                {
                    // A void method must leave an empty stack, so the result is popped; an object
                    // result is returned as it is.
                    codeGenerator.Pop();
                }

                codeGenerator.Ret();

                #endregion
            }
            // The result is cached in CreateTypeInvoker, not here.
            return typeBuilder.CreateType();
        }
        /// <summary>
        /// 创建目标类型的创建者
        /// </summary>
        /// <param name="rawType">目标类型</param>
        /// <returns>目标类型的创建者</returns>
        public static Func<object> CreateTypeInvoker(Type rawType)
        {
            Func<object> invoker;
            // On a miss the type is built and a small dynamic method is emitted that does new on
            // its parameterless constructor.
            if (TypeCache.TryGet(rawType, out invoker) == false)
            {
                var newType = CreateType(rawType);

                // GetConstructor(Type.EmptyTypes) finds only a public parameterless constructor
                // and returns null when there is none.
                var ctor = newType.GetConstructor(Type.EmptyTypes);

                var codeGenerator = new CodeGenerator();
                codeGenerator.BeginMethod("create_" + newType.Name, typeof(Func<object>));

                codeGenerator.New(ctor);
                codeGenerator.Ret();

                invoker = (Func<object>)codeGenerator.EndMethod();

                // Cached by rawType, so lookups after this Add skip CreateType and the emission.
                TypeCache.Add(rawType, invoker);
            }
            return invoker;
        }
        /// <summary>
        /// 创建目标类型的实例
        /// </summary>
        /// <typeparam name="T">目标类型</typeparam>
        /// <returns>目标类型的实例</returns>
        public static T CreateInstanse<T>() where T : class
        {
            // The creator returns object, so the result is cast back to T.
            var creater = CreateTypeInvoker(typeof(T));
            return (T)creater();
        }
        /// <summary>
        /// 生成本地调用器
        /// </summary>
        /// <param name="method">方法信息</param>
        /// <returns></returns>
        public static Func<object, object[], object> CreateGenericInvoker(MethodInfo method)
        {
            Func<object, object[], object> genericInvoker;
            if (InvokerCache.TryGet(method, out genericInvoker) == false)
            {
                var nativeInvoker = method.GetFastInvoker(true);//该方法非常耗时
                // The lambda gives the invoker the Func<object, object[], object> type that the
                // emitted code stores and calls.
                genericInvoker = (instanse, parameters) =>
                {
                    return nativeInvoker(instanse, parameters);
                };

                InvokerCache.Add(method, genericInvoker);
            }
            return genericInvoker;
        }
        /// <summary>
        /// 根据方法查找 <see cref="MetaMethodInfo"/>
        /// </summary>
        /// <param name="methods"></param>
        /// <param name="method"></param>
        /// <returns></returns>
        public static MetaMethodInfo FindMetaMethodInfo(MetaMethodInfo[] methods, MethodInfo method)
        {
            // Compares MethodInfo objects with == and returns null if none matches.
            return methods.FirstOrDefault(m => m.Method == method);
        }

        #region static property...

        /// <summary>
        /// These are the types and members the emitter needs, resolved once when TypeFactory is
        /// first used.
        /// </summary>
        private static readonly Type typeType = typeof(Type);
        private static readonly Type stringType = typeof(string);
        private static readonly Type voidType = typeof(void);
        private static readonly Type typeArrayType = typeof(Type[]);
        private static readonly Type objectType = typeof(object);
        private static readonly Type objectArrayType = typeof(object[]);
        private static readonly Type int32Type = typeof(Int32);

        private static readonly Type thisType = typeof(TypeFactory);
        private static readonly Type methodInfoType = typeof(MethodInfo);

        private static readonly Type iDecoratorFilterType = typeof(IDecoratorFilter);
        private static readonly Type iDecoratorFilterArrayType = typeof(IDecoratorFilter[]);
        private static readonly Type decoratorContextType = typeof(DecoratorContext);

        private static readonly Type genericInvokerType = typeof(Func<object, object[], object>);

        private static readonly Type metaCacheType = typeof(MetaCache);
        private static readonly Type metaCacheItemType = typeof(MetaCacheItem);
        private static readonly Type metaMethodInfoType = typeof(MetaMethodInfo);

        /// <summary>
        /// Matches DecoratorContext(Func&lt;object, object[], object&gt;, object, object[]), the
        /// constructor the filter loop calls.
        /// </summary>
        private static readonly ConstructorInfo decoratorContextConstructorInfo = decoratorContextType.GetConstructor(new Type[] {
                    genericInvokerType, objectType, objectArrayType });
        private static readonly MethodInfo iDecoratorFilterExecuteMethodInfo = iDecoratorFilterType.GetMethod("Execute");

        /// <summary>
        /// This is the (string, Type[]) overload of Type.GetMethod, which the emitted body uses to
        /// find a method by signature.
        /// </summary>
        private static readonly MethodInfo getMethodMethodInfo = typeType.GetMethod("GetMethod", new[] {
                    stringType, typeArrayType });
        private static readonly MethodInfo getTypeFromHandleMethodInfo = typeType.GetMethod("GetTypeFromHandle");

        private static readonly MethodInfo metaCacheGetMethodInfo = metaCacheType.GetMethod("Get");
        private static readonly MethodInfo metaCacheItemMethodsGetMethodInfo = metaCacheItemType.GetProperty("Methods").GetGetMethod();
        private static readonly MethodInfo metaMethodInfoMethodGetMethodInfo = metaMethodInfoType.GetProperty("Method").GetGetMethod();
        private static readonly MethodInfo metaMethodInfoFiltersGetMethodInfo = metaMethodInfoType.GetProperty("Filters").GetGetMethod();
        /// <summary>
        /// Looked up by name with the default public binding, so CreateGenericInvoker and
        /// FindMetaMethodInfo must stay public static for emitted code to call them.
        /// </summary>
        private static readonly MethodInfo createGenericInvokerMethodInfo = thisType.GetMethod("CreateGenericInvoker");
        private static readonly MethodInfo findMetaMethodInfoMethodInfo = thisType.GetMethod("FindMetaMethodInfo");

        /// <summary>
        /// The delegate's Invoke runs the final invoker.
        /// </summary>
        private static readonly MethodInfo genericInvokerInvokeMethodInfo = genericInvokerType.GetMethod("Invoke");
        #endregion
    }
}
