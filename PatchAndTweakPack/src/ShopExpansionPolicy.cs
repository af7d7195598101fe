/*
 * Holds the fixed numbers and pure helpers that decide how many extra shop shelves to add, where
 * item slots sit on each shelf side, and whether shelf footprints collide. Roll turns minimum,
 * maximum and chance settings into a shelf count, and TakeTurns spreads placements across rooms in
 * rounds. Box, Overlap and DistanceSquared treat footprints as rotated rectangles on the X/Z
 * plane. Wall shelves are told apart from free-standing ones by adding WallMark to their yaw,
 * which Mark, IsWall and Yaw encode and decode. Read checks a stored object array before its
 * values are used.
 */
using System;
using System.Collections.Generic;

namespace ValuablesPatchpack;

internal static class ShopExpansionPolicy
{
    internal const int MostShelves = 12;
    internal const int DefaultMinimum = 1;
    internal const int DefaultMaximum = 4;
    internal const int DefaultChance = 50;
    internal const int MostSlots = 400;
    internal const int MostOfOneItem = 20;

    internal const float HalfLength = 2f;
    internal const float HalfDepth = 1.1f;
    internal const float EndGap = 0.4f;
    internal const float AisleGap = 1f;

    internal const float DoorGap = 2f;
    internal const float ExtractGap = 3.5f;
    internal const float Step = 0.5f;

    internal const float WallHalfLength = 1.85f;
    internal const float WallDepth = 1.1f;
    internal const float WallEndGap = 0.2f;
    internal const float WallSkin = 0.06f;
    internal const float WallSnug = 0.7f;
    internal const float WallRayHeight = 1f;
    internal const float WallMark = 1000f;

    internal const int Small = 0;
    internal const int Medium = 1;
    internal const int Large = 2;
    internal const int LargeWide = 3;
    internal const int Crystal = 4;
    internal const int LargeHigh = 5;
    internal const int Upgrade = 6;
    internal const int Health = 7;
    internal const int LargePlus = 8;
    internal const int Vehicle = 9;

    /// <summary>
    /// Groups item type numbers under a display name, with a fallback count kept in Default.
    /// </summary>
    internal sealed class Category
    {
        internal readonly string Name;
        internal readonly int Default;
        internal readonly int[] Types;

        internal Category(string name, int fallback, params int[] types)
        {
            Name = name;
            Default = fallback;
            Types = types;
        }
    }

    internal static readonly Category[] Categories =
    {
        new("Upgrades", 5, 3, 4),
        new("Health packs", 15, 8),
        new("Power crystals", 6, 5),
        new("Melee weapons", 8, 7),
        new("Guns", 6, 9),
        new("Grenades", 8, 6),
        new("Mines", 8, 11),
        new("Drones", 6, 0),
        new("Orbs", 6, 1),
        new("Trackers", 1, 10),
        new("Carts", 1, 2),
        new("Pocket carts", 1, 12),
        new("Vehicles", 2, 14),
        new("Launchers", 5, 15),
        new("Tools", 4, 13)
    };

    /// <summary>
    /// One item position on a shelf side: a kind constant from above, a local position, and three
    /// rotation angles that default to zero.
    /// </summary>
    internal struct Slot
    {
        internal readonly int Kind;
        internal readonly float X;
        internal readonly float Y;
        internal readonly float Z;
        internal readonly float Pitch;
        internal readonly float Yaw;
        internal readonly float Roll;
        internal Slot(int kind, float x, float y, float z, float pitch = 0f, float yaw = 0f, float roll = 0f)
        {
            Kind = kind;
            X = x;
            Y = y;
            Z = z;
            Pitch = pitch;
            Yaw = yaw;
            Roll = roll;
        }
    }

    /// <summary>
    /// Twelve slots: four small items in a row, four crystal spots in a two-by-two cluster, two
    /// medium items, then two raised and tilted large slots.
    /// </summary>
    internal static readonly Slot[] GoodsSide =
    {
        new(Small, -1.62f, 1.39f, 0.62f),
        new(Small, -1.17f, 1.39f, 0.62f),
        new(Small, -0.71f, 1.39f, 0.62f),
        new(Small, -0.22f, 1.39f, 0.62f),
        new(Crystal, 0.13f, 1.39f, 0.44f),
        new(Crystal, 0.13f, 1.39f, 0.73f),
        new(Crystal, 0.38f, 1.39f, 0.73f),
        new(Crystal, 0.41f, 1.39f, 0.46f),
        new(Medium, 0.85f, 1.39f, 0.62f),
        new(Medium, 1.43f, 1.39f, 0.62f),
        new(LargeHigh, -1.22f, 1.96f, 0.36f, -13.8f, 0f, 0f),
        new(Large, 0.57f, 2.07f, 0.51f, 0f, -90f, 14.9f)
    };

    /// <summary>
    /// Builds 17 slots. Two rows of seven upgrades are spaced 0.235 apart from X -1.62, so the last
    /// column sits at -1.62 + 6 × 0.235 = -0.21. Three health slots follow at X 0.35, 0.85 and
    /// 1.35.
    /// </summary>
    private static Slot[] BuildUpgradeSide()
    {
        var slots = new List<Slot>();
        float[] rowDepth = { 0.44f, 0.77f };
        for (var row = 0; row < rowDepth.Length; row++)
        {
            for (var column = 0; column < 7; column++)
            {
                slots.Add(new Slot(Upgrade, -1.62f + column * 0.235f, 1.3f, rowDepth[row]));
            }
        }

        float[] boxDepth = { 0.35f, 0.85f, 1.35f };
        for (var column = 0; column < boxDepth.Length; column++)
        {
            slots.Add(new Slot(Health, boxDepth[column], 1.39f, 0.6f));
        }

        return slots.ToArray();
    }

    internal static readonly Slot[] UpgradeSide = BuildUpgradeSide();

    /// <summary>
    /// A free-standing unit fills both sides, 12 + 17 = 29 slots. A wall shelf uses only the
    /// upgrade side's 17.
    /// </summary>
    internal static int SlotsPerUnit => GoodsSide.Length + UpgradeSide.Length;
    internal static int SlotsPerWallShelf => UpgradeSide.Length;

    /// <summary>
    /// Both checks are ordinal, so they are case-sensitive substring tests; a null room name
    /// throws.
    /// </summary>
    internal static bool Hosts(string room)
    {
        return room.IndexOf("Start Room", StringComparison.Ordinal) < 0 &&
               room.IndexOf("Secret", StringComparison.Ordinal) < 0;
    }

    /// <summary>
    /// Space kept clear around a slot of each kind; any kind not listed gets 0.5.
    /// </summary>
    internal static float SlotClearance(int kind)
    {
        switch (kind)
        {
            case Vehicle: return 2f;
            case LargeWide: return 1.4f;
            case LargePlus: return 1f;
            case Large:
            case LargeHigh: return 0.8f;
            default: return 0.5f;
        }
    }

    private static int Clamp(int value, int low, int high)
    {
        return value < low ? low : value > high ? high : value;
    }

    /// <summary>
    /// The minimum is always granted, then each extra shelf up to the maximum needs its own roll
    /// below the chance. For example, with 1, 4 and 50, three rolls run and the result is 1 to 4. A
    /// maximum under the minimum is raised to it, so no rolls happen. percentRoll must return 0 to
    /// 99 for the chance to act as a percentage.
    /// </summary>
    internal static int Roll(int minimum, int maximum, int chancePercent, Func<int> percentRoll)
    {
        var fixedCount = Clamp(minimum, 0, MostShelves);
        var maximumRule = Math.Max(fixedCount, Clamp(maximum, 0, MostShelves));
        var chance = Clamp(chancePercent, 0, 100);
        var count = fixedCount;
        for (var index = fixedCount; index < maximumRule; index++)
        {
            if (percentRoll() < chance)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Caps the running slot total at 400 across all added shelves.
    /// </summary>
    internal static bool Fits(int slots, int adding)
    {
        return slots + adding <= MostSlots;
    }

    /// <summary>
    /// Hands out placements in rounds: each pass gives each room at most one successful placement,
    /// trying its spot indices in order. taken holds each room's next untried spot. It stops once
    /// done() is true or a full pass places nothing.
    /// </summary>
    internal static void TakeTurns(int rooms, int spots, Func<bool> done, Func<int, int, bool> place)
    {
        var taken = new int[rooms];
        var advanced = true;
        while (advanced)
        {
            advanced = false;
            for (var room = 0; room < rooms; room++)
            {
                if (done()) return;
                while (taken[room] < spots)
                {
                    // The post-increment consumes the spot even when placement fails, so a failed
                    // spot is never retried.
                    if (!place(room, taken[room]++)) continue;
                    advanced = true;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// An oriented rectangle centred on X,Z. (LengthX, LengthZ) is the unit long axis and (LengthZ,
    /// -LengthX) the depth axis. Yaw 0 gives a long axis of (1, 0); yaw 90 gives (0, -1).
    /// </summary>
    internal struct Box
    {
        internal float X;
        internal float Z;
        internal float LengthX;
        internal float LengthZ;
        internal float HalfLength;
        internal float HalfDepth;
        internal Box(float x, float z, float yawDegrees, float halfLength, float halfDepth)
        {
            var radians = yawDegrees * Math.PI / 180d;
            X = x;
            Z = z;
            LengthX = (float)Math.Cos(radians);
            LengthZ = -(float)Math.Sin(radians);
            HalfLength = halfLength;
            HalfDepth = halfDepth;
        }
    }

    /// <summary>
    /// Shelf footprint of 4 by 2.2. Reach keeps the same centre but a 4.8 by 4.2 clearance.
    /// </summary>
    internal static Box Unit(float x, float z, float yaw)
    {
        return new Box(x, z, yaw, HalfLength, HalfDepth);
    }

    internal static Box Reach(float x, float z, float yaw)
    {
        return new Box(x, z, yaw, 2.4f, 2.1f);
    }

    /// <summary>
    /// Moves the centre half the depth along (sin yaw, cos yaw), so the given point lies on one
    /// long edge. For example, yaw 0 with depth 1.1 puts the centre at z + 0.55.
    /// </summary>
    private static Box Forward(float x, float z, float yawDegrees, float halfLength, float depth)
    {
        var radians = yawDegrees * Math.PI / 180d;
        var offset = depth / 2f;
        return new Box(
            x + (float)Math.Sin(radians) * offset,
            z + (float)Math.Cos(radians) * offset,
            yawDegrees,
            halfLength,
            depth / 2f);
    }

    internal static Box WallUnit(float x, float z, float yaw)
    {
        return Forward(x, z, yaw, WallHalfLength, WallDepth);
    }

    internal static Box WallClearance(float x, float z, float yaw)
    {
        return Forward(x, z, yaw, 2.05f, 2.1f);
    }

    /// <summary>
    /// IsWall relies on ordinary yaws staying below 1000, so a marked yaw can be told apart and
    /// unmarked by Yaw.
    /// </summary>
    internal static float Mark(float yaw)
    {
        return yaw + WallMark;
    }

    internal static bool IsWall(float yaw)
    {
        return yaw >= WallMark;
    }

    internal static float Yaw(float yaw)
    {
        return IsWall(yaw) ? yaw - WallMark : yaw;
    }

    /// <summary>
    /// Separating-axis test on both boxes' two axes. Boxes that only touch count as apart, because
    /// Separated uses &gt;=.
    /// </summary>
    internal static bool Overlap(Box a, Box b)
    {
        var deltaX = b.X - a.X;
        var deltaZ = b.Z - a.Z;
        return !Separated(a.LengthX, a.LengthZ, a, b, deltaX, deltaZ) &&
               !Separated(a.LengthZ, -a.LengthX, a, b, deltaX, deltaZ) &&
               !Separated(b.LengthX, b.LengthZ, a, b, deltaX, deltaZ) &&
               !Separated(b.LengthZ, -b.LengthX, a, b, deltaX, deltaZ);
    }

    private static bool Separated(float axisX, float axisZ, Box a, Box b, float deltaX, float deltaZ)
    {
        var distance = Math.Abs(deltaX * axisX + deltaZ * axisZ);
        return distance >= Extent(a, axisX, axisZ) + Extent(b, axisX, axisZ);
    }

    /// <summary>
    /// Half-width of the box projected onto a unit axis.
    /// </summary>
    private static float Extent(Box box, float axisX, float axisZ)
    {
        return box.HalfLength * Math.Abs(box.LengthX * axisX + box.LengthZ * axisZ) +
               box.HalfDepth * Math.Abs(box.LengthZ * axisX - box.LengthX * axisZ);
    }

    internal static float Distance(Box box, float x, float z)
    {
        return (float)Math.Sqrt(DistanceSquared(box, x, z));
    }

    /// <summary>
    /// Projects the point onto the box's axes and keeps only the part beyond each half-extent, so
    /// any inside point gives 0. For example, a box at the origin with yaw 0 and half-length 2, and
    /// the point (3, 0), gives 1² + 0² = 1.
    /// </summary>
    internal static float DistanceSquared(Box box, float x, float z)
    {
        var deltaX = x - box.X;
        var deltaZ = z - box.Z;
        var lengthwise = Math.Max(Math.Abs(deltaX * box.LengthX + deltaZ * box.LengthZ) - box.HalfLength, 0f);
        var widthwise = Math.Max(Math.Abs(deltaX * box.LengthZ - deltaZ * box.LengthX) - box.HalfDepth, 0f);
        return lengthwise * lengthwise + widthwise * widthwise;
    }

    /// <summary>
    /// Accepts only an array of exactly three entries: the int 1, an int returned as level, and a
    /// float array of whole groups of four, at most 48 values. Any NaN or infinity rejects it. On
    /// failure the outputs are 0 and null. An empty float array passes.
    /// </summary>
    internal static bool Read(object raw, out int level, out float[] spots)
    {
        level = 0;
        spots = null;
        if (!(raw is object[] store) || store.Length != 3 ||
            !(store[0] is int version) || version != 1 ||
            !(store[1] is int wanted) ||
            !(store[2] is float[] chosen) ||
            chosen.Length % 4 != 0 || chosen.Length > MostShelves * 4)
        {
            return false;
        }

        foreach (var spot in chosen)
        {
            if (float.IsNaN(spot) || float.IsInfinity(spot)) return false;
        }

        level = wanted;
        spots = chosen;
        return true;
    }
}
