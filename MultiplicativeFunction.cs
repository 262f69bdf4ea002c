/*
 * Scales an input by a fixed factor and clamps the product into miny_..maxy_. With v_ at 2 and a
 * range of 0..1, an input of 0.7 gives 1.4, which is clamped to 1.
 */
using System;
namespace light {
class MultiplicativeFunction : GraphFunction, IDisposable {
    public float v_,miny_,maxy_;
public MultiplicativeFunction(double v, double miny, double maxy)
{
    v_=(float)v;
    miny_=(float)miny;
    maxy_=(float)maxy;
}
    public virtual float f(float x) {
        float y = v_*x;
        if(y<miny_)
            y=miny_;
        if(y>maxy_)
            y=maxy_;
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
