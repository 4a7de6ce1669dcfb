/*
 * Shows the decorator in use: Main gets a Calculator from TypeFactory.CreateInstanse rather than
 * new, so each virtual [Log] method prints its arguments before the call and its result after it.
 */
using System;
using MelleVia.Aop;

namespace MelleVia.Aop.Example
{
    /// <summary>
    /// Writes a line before and after each call of the method it decorates.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class LogAttribute : Attribute, IDecoratorFilter
    {
        public Func<object, object[], object> Execute(DecoratorContext context)
        {
            // The invoker is read once, outside the lambda, and every call of the returned
            // delegate reuses it.
            var invoker = context.Invoker;
            return (instanse, parameters) =>
            {
                Console.WriteLine("before: " + string.Join(", ", parameters));
                var result = invoker(instanse, parameters);
                // A null result prints as (void), which is what Print shows.
                Console.WriteLine("after: " + (result ?? "(void)"));
                return result;
            };
        }
    }

    public class Calculator
    {
        [Log]
        public virtual int Add(int a, int b)
        {
            return a + b;
        }

        [Log]
        public virtual string Greet(string name)
        {
            return "Hello, " + name;
        }

        [Log]
        public virtual void Print(string text)
        {
            Console.WriteLine("Print: " + text);
        }
    }

    public static class Program
    {
        public static void Main()
        {
            // A Calculator made with new would run its methods without LogAttribute ever being
            // asked for a wrapper.
            var calculator = TypeFactory.CreateInstanse<Calculator>();
            Console.WriteLine("Add: " + calculator.Add(2, 3));
            Console.WriteLine("Greet: " + calculator.Greet("MelleVia"));
            calculator.Print("done");
        }
    }
}
