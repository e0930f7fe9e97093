/*
 * Tracks the lighting context for a corpse, starting from the one given at death and updated on
 * each Observe call from its holder or item.
 */
namespace AdventSuit;

public sealed class AdventCorpseLightingContext
{
    private AdventLightingContext context;
    private bool trackedItem;

    public AdventCorpseLightingContext(AdventLightingContext death)
    {
        context = death;
    }

    public AdventLightingContext Observe(bool bodyInShip, bool hasHolder, AdventLightingContext holder,
        bool hasItem, AdventLightingContext item)
    {
        if (hasHolder)
        {
            context = holder;
            // Item contexts are adopted only after some holder has been seen, and this flag is
            // never cleared.
            trackedItem = true;
        }
        else if (hasItem && trackedItem)
            context = item;

        if (!bodyInShip) return context;
        // Inside the ship a fixed context is returned, though the stored one keeps updating.
        return new AdventLightingContext(false, true);
    }
}
