/*
 * Holds a single public double, centerBright_, with no behavior of its own.
 */
namespace light {
    public class ComputedStats {
        public double centerBright_;
    }
}
