/*
 * Tests TypeFactory's generated subclasses through Sample, whose methods write to a per-instance
 * Log so each test can check which filters and bodies ran, and in what order. RecordAttribute
 * wraps the invoker and logs its name. DoubleFirstAttribute edits the argument array and passes
 * the invoker through. Further tests cover the cached type creator, the generic invoker that runs
 * no filters, FastInvoker's two call modes and MetaCache's keep-first rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace MelleVia.Aop.Tests
{
    /// <summary>
    /// Writes its name into the instance's log, then calls the invoker it wraps.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RecordAttribute : Attribute, IDecoratorFilter
    {
        public string Name { get; private set; }

        public RecordAttribute(string name)
        {
            Name = name;
        }

        public Func<object, object[], object> Execute(DecoratorContext context)
        {
            var invoker = context.Invoker;
            // The name is logged before the inner invoker runs, so each Record entry comes before
            // the body's own entry in Log.
            return (instanse, parameters) =>
            {
                ((Sample)instanse).Log.Add(Name);
                return invoker(instanse, parameters);
            };
        }
    }

    /// <summary>
    /// Doubles the first argument in the shared argument array.
    /// </summary>
    public class DoubleFirstAttribute : Attribute, IDecoratorFilter
    {
        public Func<object, object[], object> Execute(DecoratorContext context)
        {
            // The first argument is unboxed as an int and doubled. Identity(4) returns 8, so this
            // array is the one the method's arguments are read from.
            context.Parameters[0] = (int)context.Parameters[0] * 2;
            return context.Invoker;
        }
    }

    public class Sample
    {
        public readonly List<string> Log = new List<string>();

        [Record("A"), Record("B")]
        public virtual int Sum(int a, int b)
        {
            Log.Add("Sum");
            return a + b;
        }

        [DoubleFirst]
        public virtual int Identity(int a)
        {
            return a;
        }

        [Record("string")]
        public virtual string Echo(string text)
        {
            return text;
        }

        [Record("int")]
        public virtual string Echo(int number)
        {
            return "#" + number;
        }

        [Record("void")]
        public virtual void Note(string text)
        {
            Log.Add(text);
        }

        public virtual int Plain(int a)
        {
            Log.Add("Plain");
            return a;
        }

        /// <summary>
        /// Not virtual, so it cannot be overridden. The test expects only NotVirtual in Log, never
        /// the ignored filter.
        /// </summary>
        [Record("ignored")]
        public int NotVirtual(int a)
        {
            Log.Add("NotVirtual");
            return a;
        }

        /// <summary>
        /// Static, so FastInvoker loads no target and the test passes null for it.
        /// </summary>
        public static int Negate(int a)
        {
            return -a;
        }
    }

    public class TypeFactoryTests
    {
        private static readonly MethodInfo sumMethod = typeof(Sample).GetMethod("Sum");

        [Fact]
        public void FiltersRunInReflectionOrderAroundTheMethod()
        {
            var sample = TypeFactory.CreateInstanse<Sample>();

            Assert.Equal(5, sample.Sum(2, 3));

            // The expected names follow GetCustomAttributes order and end with Sum, which the body
            // logs after both filters.
            var expected = sumMethod.GetCustomAttributes(typeof(IDecoratorFilter), true)
                .Cast<RecordAttribute>().Select(e => e.Name).ToList();
            expected.Add("Sum");
            Assert.Equal(expected, sample.Log);
        }

        [Fact]
        public void FilterChangeToAnArgumentReachesTheMethod()
        {
            Assert.Equal(8, TypeFactory.CreateInstanse<Sample>().Identity(4));
        }

        [Fact]
        public void OverloadsRunTheirOwnFiltersAndResultsComeBackAsDeclared()
        {
            var sample = TypeFactory.CreateInstanse<Sample>();

            Assert.Equal("x", sample.Echo("x"));
            Assert.Equal("#1", sample.Echo(1));
            sample.Note("note");

            // Each Echo overload logs only its own filter's name. Note logs void from its filter,
            // then note from its body.
            Assert.Equal(new[] { "string", "int", "void", "note" }, sample.Log);
        }

        [Fact]
        public void MethodsWithoutFiltersAndNonVirtualMethodsRunUnchanged()
        {
            var sample = TypeFactory.CreateInstanse<Sample>();

            Assert.Equal(1, sample.Plain(1));
            Assert.Equal(2, sample.NotVirtual(2));

            Assert.Equal(new[] { "Plain", "NotVirtual" }, sample.Log);
        }

        [Fact]
        public void TypeInvokerIsCachedAndCreatesNewInstancesOfASubclass()
        {
            var creator = TypeFactory.CreateTypeInvoker(typeof(Sample));

            // The second request returns the same delegate, yet each call of that delegate builds
            // a new object.
            Assert.Same(creator, TypeFactory.CreateTypeInvoker(typeof(Sample)));
            var first = creator();
            Assert.NotSame(first, creator());
            // The base type is Sample, so the object is a generated subclass rather than a Sample
            // itself.
            Assert.Equal(typeof(Sample), first.GetType().BaseType);
            Assert.Equal(typeof(Sample), TypeFactory.CreateType(typeof(Sample)).BaseType);
        }

        [Fact]
        public void GenericInvokerRunsTheBaseMethodWithoutFilters()
        {
            var sample = TypeFactory.CreateInstanse<Sample>();
            var invoker = TypeFactory.CreateGenericInvoker(sumMethod);

            Assert.Same(invoker, TypeFactory.CreateGenericInvoker(sumMethod));
            // Sum is called on the subclass instance, yet Log holds only Sum, so the base body ran
            // without A or B.
            Assert.Equal(5, invoker(sample, new object[] { 2, 3 }));
            Assert.Equal(new[] { "Sum" }, sample.Log);
        }

        [Fact]
        public void FastInvokerDispatchesVirtuallyAndCallsStaticAndVoidMethods()
        {
            var sample = TypeFactory.CreateInstanse<Sample>();

            // With directCall false, callvirt reaches the subclass override, which logs A and B
            // before Sum.
            Assert.Equal(5, sumMethod.GetFastInvoker(false)(sample, 2, 3));
            // With directCall true, Sample.Note is called and its override is passed by, so void
            // is never logged, and a void method gives null.
            Assert.Null(typeof(Sample).GetMethod("Note").GetFastInvoker(true)(sample, "note"));
            Assert.Equal(-4, typeof(Sample).GetMethod("Negate").GetFastInvoker(true)(null, 4));

            Assert.Equal(new[] { "A", "B", "Sum", "note" }, sample.Log);
        }

        [Fact]
        public void MetaCacheKeepsTheFirstItemAndFindMetaMethodInfoMatchesByMethod()
        {
            var first = new MetaCacheItem(typeof(TypeFactoryTests), new MetaMethodInfo[0]);
            MetaCache.Add(typeof(TypeFactoryTests), first);
            // The second item under the same key is dropped, and TryGet still returns the first.
            MetaCache.Add(typeof(TypeFactoryTests), new MetaCacheItem(typeof(TypeFactoryTests), new MetaMethodInfo[0]));
            MetaCacheItem cached;
            Assert.True(MetaCache.TryGet(typeof(TypeFactoryTests), out cached));
            Assert.Same(first, cached);

            var methods = MetaCache.Get(typeof(Sample)).Methods;
            Assert.Same(sumMethod, TypeFactory.FindMetaMethodInfo(methods, sumMethod).Method);
            Assert.Null(TypeFactory.FindMetaMethodInfo(methods, typeof(string).GetMethod("Trim", Type.EmptyTypes)));
        }
    }
}
