/*
 * Raises an input to a fixed power and keeps the result in 0..1. Inputs at or below 0 return 0 and
 * inputs at or above 1 return 1, so Math.Pow only ever sees a base strictly between them. With e_
 * at 2, an input of 0.5 gives 0.25.
 */
using System;
namespace light {
class ExponentialFunction : GraphFunction, IDisposable {
    public float e_;
public ExponentialFunction(float e)
{
    e_ = e;
}
public ExponentialFunction(double e)
{
    e_ = (float)e;
}
    public virtual float f(float x) {
        if(x<=0)
            return 0;
        if(x>=1)
            return 1;
        float y = (float)Math.Pow(x,e_);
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
