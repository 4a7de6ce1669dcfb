/*
 * Same call shape without an owner instance, taking only the argument array.
 */
using System;

namespace System.Reflection.Emit
{
    public delegate   Object StaticDynamicMethodProxyHandler(Object[] paramObjs);
}
