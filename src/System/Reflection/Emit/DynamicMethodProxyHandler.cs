/*
 * Delegate that calls an instance method by passing the owner object and an argument array, and
 * returns an object.
 */
using System;

namespace System.Reflection.Emit
{
    public delegate   Object DynamicMethodProxyHandler(Object ownerInstance, Object[] paramObjs);
}
