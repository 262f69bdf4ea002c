/*
 * Shifts an input by a fixed offset and clamps the result into 0..1. For example, with v_ at 0.3,
 * an input of 0.9 gives 1.2, which is clamped to 1.
 */
using System;
namespace light {
class AdditiveFunction : GraphFunction, IDisposable {
    public float v_;
public AdditiveFunction(float v)
{
    v_=v;
}
public AdditiveFunction(double v)
{
    v_=(float)v;
}
    public virtual float f(float x) {
        float y = v_+x;
        if(y<0)
            y=0;
        else if(y>1)
            y=1;
        return y;
    }
    protected virtual void Dispose(bool disposing) {
    }
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

}
