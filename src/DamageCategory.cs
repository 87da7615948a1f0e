/*
 * Lists damage categories numbered one to eight, with zero as Unknown.
 */
namespace CrimsonBlood
{
    internal enum DamageCategory
    {
        Unknown = 0,
        Slash = 1,
        Pierce = 2,
        Blunt = 3,
        Chop = 4,
        Fire = 5,
        Poison = 6,
        Fall = 7,
        BiteOrMonsterHit = 8
    }
}
