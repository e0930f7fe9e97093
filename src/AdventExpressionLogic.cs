/*
 * Picks a face expression from game-state flags and timed windows, testing conditions in a fixed
 * priority order so death outranks hurt, hurt outranks fear, and so on. Damage, WeaponUsed and
 * PickedUp store expiry times that Choose compares against the clock value the caller passes in.
 */
using UnityEngine;

namespace AdventSuit;

public struct AdventExpressionContext {
    public bool Dead, Critical, EnemyNear, Fear, Chased, Dancing, Driving, WeaponHeld;
    public bool TwinVisibleClose, TwinUnsafe, TwinDeadNear, AdventCorpseVisible;
    public bool Unsafe => EnemyNear || Fear || Chased;
}

/// <summary>Game-state expression chooser with intentional hold timing.</summary>
public sealed class AdventExpressionSelection {
    /// <summary>
    /// Starting at -1 means each window is already expired for any non-negative time.
    /// </summary>
    float hurtUntil = -1f, weaponUntil = -1f, treasureUntil = -1f;
    bool surprised = true;
    public string Character;
    int pickups;

    public void Damage(float now) => hurtUntil = now + 2f;
    public void WeaponUsed(float now) => weaponUntil = now + 3f;
    public void PickedUp(int value, float now) {
        // Pickups worth 100 or less neither open the window nor advance the alternation.
        if (value <= 100) return;
        treasureUntil = now + 3.5f;
        // Alternates across qualifying pickups: the first gives Surprised (0 % 2 == 0), the second
        // VeryHappy, the third Surprised again.
        surprised = pickups++ % 2 == 0;
    }

    public AdventExpression Choose(AdventExpressionContext c, float now) {
        if (c.Dead) return AdventExpression.Dead;
        if (c.Critical || now < hurtUntil) return AdventExpression.Hurt;
        bool twin = Character == "FuwawaAbyssgard" || Character == "MococoAbyssgard";
        // Only the two twin names react to the other twin's danger, and only while that twin is
        // close.
        if ((c.Unsafe || (twin && c.TwinVisibleClose && c.TwinUnsafe))) return AdventExpression.Frightened;
        if (twin && c.TwinDeadNear) return AdventExpression.Crying;
        if (Character == "NerissaRavencroft" && c.AdventCorpseVisible) return AdventExpression.Worried;
        // For characters without a weapon expression, an open weapon window falls through to the
        // later checks.
        if (now < weaponUntil) {
            if (Character == "ShioriNovella") return AdventExpression.IntenseCrazySmile;
            if (Character == "KosekiBijou") return AdventExpression.BigGrin;
        }
        if (c.Driving) {
            if (Character == "ShioriNovella") return AdventExpression.CrazySmile;
            if (Character == "KosekiBijou") return AdventExpression.Excited;
        }
        if (now < treasureUntil) return surprised ? AdventExpression.Surprised : AdventExpression.VeryHappy;
        if (c.Dancing) return AdventExpression.Happy;
        if (twin && c.TwinVisibleClose && !c.TwinUnsafe) return AdventExpression.Happy;
        if (Character == "ShioriNovella" && c.WeaponHeld) return AdventExpression.CrazySmile;
        return AdventExpression.Neutral;
    }
}
