/*
 * Holds immutable staff-role module references and banks, plus a single global slot for a factory
 * that builds an ILightstormRoleProvider029 from a Hero and a catalog. Register must succeed once
 * before Create returns anything but null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// Every field is readonly and set only by the constructor.
    /// </summary>
    internal sealed class StaffRoleRef029
    {
        internal readonly string Name;
        internal readonly string DefaultLogicalRgbaSha;
        internal readonly string LogicalRgbaSha;
        internal readonly Texture2D Texture;
        internal readonly Rect LogicalTopDown;
        internal readonly Rect AtlasTopDown;

        internal StaffRoleRef029(string name, string baselineSha, string rgbaSha, Texture2D texture, Rect logical, Rect atlas)
        {
            Name = name;
            DefaultLogicalRgbaSha = baselineSha;
            LogicalRgbaSha = rgbaSha;
            Texture = texture;
            LogicalTopDown = logical;
            AtlasTopDown = atlas;
        }
    }

    internal sealed class StaffRoleBank029
    {
        internal readonly string AppearanceKey;
        internal readonly string Slot;
        internal readonly bool PreserveDefaultArmAndGrip;
        internal readonly StaffRoleRef029[] Modules;

        internal StaffRoleBank029(string key, string slot, IEnumerable<StaffRoleRef029> modules, bool preserveDefaultArmAndGrip = false)
        {
            // Modules is copied into a new array, so later changes to the passed sequence don't
            // reach the bank.
            AppearanceKey = key; Slot = slot; PreserveDefaultArmAndGrip = preserveDefaultArmAndGrip; Modules = new List<StaffRoleRef029>(modules).ToArray();
        }
    }

    internal static class LightstormRoleProvider029
    {
        /// <summary>
        /// Static, so one factory is shared by every caller.
        /// </summary>
        static Func<Hero, LightstormCompleteCatalog029, ILightstormRoleProvider029> factory;

        internal static void Register(Func<Hero, LightstormCompleteCatalog029, ILightstormRoleProvider029> value)
        {
            // A null factory or a second registration throws; the first registration is kept.
            if (value == null || factory != null) throw new InvalidOperationException("One complete staff role provider required");
            factory = value;
        }

        internal static ILightstormRoleProvider029 Create(Hero hero, LightstormCompleteCatalog029 source)
        {
            // Returns null until Register has been called.
            return factory == null ? null : factory(hero, source);
        }
    }
}
