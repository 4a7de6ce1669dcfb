/*
 * Takes a target, and its params arguments may be passed one by one or as an array.
 */
using System;

namespace System.Reflection
{
    public delegate Object FastInvokeHandler(Object target, params Object [] paramters);
}
