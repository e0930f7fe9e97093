namespace AdventSuit
{
    /// <summary>
    /// One value per row of AdventExpressionProfiles.Profiles; 13 through 21 are the personality
    /// faces, and the network drops anything above 21. Corpse marks a publisher's corpse character.
    /// </summary>
    public enum AdventExpression : byte
    {
        Neutral, Frightened, Hurt, Happy, Surprised, VeryHappy, Dead, CrazySmile, IntenseCrazySmile, Crying, Excited, Worried, BigGrin,
        Curious, Relaxed, Startled, Musical, Protective, Playful, FoodDelight, Determined, ShipCelebrate,
        Corpse = Dead
    }
}
