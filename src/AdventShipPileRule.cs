/*
 * Latches a one-time pile sighting per ship entry. Observe stamps each entry from outside, and
 * Evaluate latches used when a pile is seen within 3.5 s of it, then reports true until that
 * window ends. Once used, later entries stamp -100, so the window stays shut until Reset.
 */
namespace AdventSuit
{
    public sealed class AdventShipPileRule
    {
        bool seeded;
        bool inside;
        bool used;
        double entered = -100d;

        public bool Used { get { return used; } }

        public void Reset(bool isInside)
        {
            seeded = true;
            inside = isInside;
            used = false;
            entered = -100d;
        }

        public void Observe(bool isInside, double now)
        {
            if (!seeded) { Reset(isInside); return; }
            if (isInside && !inside) entered = used ? -100d : now;
            inside = isInside;
        }

        public bool Open(double now)
        {
            return inside && !used && now >= entered && now < entered + 3.5d;
        }

        public bool Evaluate(bool seesPile, double now)
        {
            if (Open(now) && seesPile) used = true;
            return inside && used && now >= entered && now < entered + 3.5d;
        }
    }
}
