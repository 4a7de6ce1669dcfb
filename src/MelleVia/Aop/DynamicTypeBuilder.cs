/*
 * Creates subclasses at run time inside one run-only dynamic assembly and module that each
 * instance owns. Each new type derives from a given base type, and each generated method overrides
 * a base method through a CodeGenerator.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;

namespace MelleVia.Aop
{ 
    class DynamicTypeBuilder
    {
        public AssemblyBuilder AssemblyBuilder { get; private set; }

        public ModuleBuilder MainModuleBuilder { get; private set; }

        /// <summary>
        /// A new GUID per instance gives each builder its own assembly name.
        /// </summary>
        readonly string assemblyName = Guid.NewGuid().ToString(); 
        readonly string mainModuleName = "Main";
        public DynamicTypeBuilder()
        {
            var an = new AssemblyName(assemblyName);
            AssemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(an, AssemblyBuilderAccess.Run);
            MainModuleBuilder = AssemblyBuilder.DefineDynamicModule(mainModuleName);
        }

        public TypeBuilder CreateTypeBuilder(Type type)
        {
            // The GUID suffix keeps type names unique in the shared module when the same base type
            // is derived more than once.
            return MainModuleBuilder.DefineType(type.Name + "_" + Guid.NewGuid().ToString(), TypeAttributes.Public, type);
        }

        public CodeGenerator CreateMethodCodeGenerator(TypeBuilder typeBuilder, MethodInfo method)
        {  
            CodeGenerator generator = new CodeGenerator(typeBuilder, method.Name
                                        , MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.Virtual
                                        , CallingConventions.HasThis, method.ReturnType, method.GetParameters().Select(e=>e.ParameterType).ToArray());

             // Binds the new method to the base method it replaces. Its signature copies that
             // method's return and parameter types.
             typeBuilder.DefineMethodOverride(generator.CurrentMethod, method); 
            return  generator;
        }
    }
}
