/*
 * Finds by reflection the backing fields of four CharacterBody auto-properties: armor,
 * attackSpeed, moveSpeed and damage, so their values can be written directly.
 */
using System.Reflection;
using RoR2;

namespace Viltrumite
{
    /// Backing fields of four CharacterBody stats, so they can be written directly.
    public static class Stat
    {
        /// <summary>
        /// Builds names such as "&lt;armor&gt;k__BackingField"; GetField returns null if no field
        /// matches.
        /// </summary>
        static FieldInfo F(string n) => typeof(CharacterBody).GetField(
            "<" + n + ">k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);

        public static readonly FieldInfo Armor = F("armor");
        public static readonly FieldInfo AttackSpeed = F("attackSpeed");
        public static readonly FieldInfo MoveSpeed = F("moveSpeed");
        public static readonly FieldInfo Damage = F("damage");

        public static void Set(FieldInfo f, CharacterBody b, float v)
        {
            // A field that was not found makes Set do nothing.
            if (f != null) f.SetValue(b, v);
        }

        /// <summary>
        /// Tells callers whether all four fields were found.
        /// </summary>
        public static bool Ok => Armor != null && AttackSpeed != null && MoveSpeed != null && Damage != null;
    }
}
