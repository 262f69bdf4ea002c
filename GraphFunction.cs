/*
 * Maps one float to another; implementers supply f.
 */
namespace light
{
    using System.Runtime.CompilerServices;

    internal interface GraphFunction
    {
        float f(float x);
    }
}
