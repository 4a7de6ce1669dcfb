/*
 * Pairs an argument's index with its type; both fields are public and can be changed.
 */
using System;

namespace System.Reflection.Emit
{
    public class ArgBuilder
    {
        public Type ArgType;
        public int Index;

        public ArgBuilder(int index, Type argType)
        {
            Index = index;
            ArgType = argType;
        }
    }

}
