/*
 * Lists six ways to compare two values, from LessThan through GreaterThanOrEqualTo.
 */
namespace System.Reflection.Emit
{
    public enum Cmp
    { 
        LessThan,
        
        EqualTo,

        LessThanOrEqualTo, 

        GreaterThan,

        NotEqualTo,

        GreaterThanOrEqualTo
    }
}
