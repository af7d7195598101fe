/*
 * Builds a grid of walkable floor points inside the shop's room trigger boxes and uses it to
 * decide whether a proposed shelf would cut off access. Create gathers the rooms' trigger boxes,
 * raycasts down on a 0.5 grid to find floor cells with headroom and a clear capsule, links
 * neighbouring cells on about the same floor, and picks an anchor cell in room 0 near that room's
 * position. ShopReachability floods outward from the anchor to mark reachable cells. TryPlace
 * re-floods with the candidate shelf in place and accepts it only if its aisles and every
 * previously reached volume stay reachable and earlier shelves keep their aisles. Accepted shelves
 * keep blocking the cells they cover.
 */
namespace ValuablesPatchpack;

using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

internal sealed class ShopWalkMap
{
    private const float Grid = 0.5f;
    private const float Headroom = 1.65f;
    /// <summary>
    /// Raycast budget shared by all volumes; once it is spent, the remaining volumes get no cells.
    /// </summary>
    private const int MaximumSamples = 8192;
    private const int MaximumVolumes = 96;
    private readonly List<Interior> _interiors = [];
    private readonly List<ShopReachability.Cell> _cells = [];
    /// <summary>
    /// Keyed by grid index, so floors at different heights above the same point share one entry.
    /// </summary>
    private readonly Dictionary<(int X, int Z), List<int>> _columns = [];
    /// <summary>
    /// Caches each collider's door verdict, since one collider is usually seen from many sample
    /// points.
    /// </summary>
    private readonly Dictionary<Collider, bool> _ordinaryDoor = [];
    /// <summary>
    /// A query that fills one of these 16-slot buffers is treated as overflowing and rejected.
    /// </summary>
    private readonly Collider[] _hits = new Collider[16];
    private readonly RaycastHit[] _supports = new RaycastHit[16];
    private ShopReachability? _routes;
    private int _trials;

    internal static ShopWalkMap Create(Module[] rooms)
    {
        var map = new ShopWalkMap();
        // With no rooms, _routes stays null, so Places returns an empty list and Test returns
        // false.
        if (rooms.Length == 0) return map;
        for (var room = 0; room < rooms.Length; room++)
        {
            var unique = new HashSet<BoxCollider>();
            foreach (var volume in rooms[room].GetComponentsInChildren<RoomVolume>())
            {
                // Volumes whose nearest Module is a different room belong to a nested module and
                // are left to that room.
                if (volume.Truck || volume.Extraction ||
                    volume.GetComponentInParent<Module>() != rooms[room])
                    continue;
                foreach (var box in volume.GetComponentsInChildren<BoxCollider>())
                {
                    // The break leaves only this loop, but every later box hits the same check, so
                    // the count never exceeds 96.
                    if (map._interiors.Count >= MaximumVolumes) break;
                    if (!box.enabled || !box.isTrigger ||
                        box.GetComponentInParent<RoomVolume>() != volume || !unique.Add(box)) continue;
                    map._interiors.Add(new() { Room = room, Box = box });
                }
            }
        }
        // Sampling must come first, because Anchor and Link both read _cells and _columns.
        map.Sample();
        var main = rooms[0].transform.position;
        var anchor = map.Anchor(main);
        // If no room-0 cell lies within 0.5 of the main height, _routes stays null and nothing
        // counts as reachable.
        if (anchor < 0) return map;
        for (var i = 0; i < map._cells.Count; i++)
        {
            var cell = map._cells[i];
            // Rounding recovers the grid index despite float error, for example 1.5 / 0.5 gives 3.
            var x = Mathf.RoundToInt(cell.X / Grid);
            var z = Mathf.RoundToInt(cell.Z / Grid);
            // Only the +x and +z neighbours are tried; Link records both directions, so each
            // adjacent pair is checked once.
            map.Link(i, x + 1, z);
            map.Link(i, x, z + 1);
        }
        map._routes = new(map._cells, anchor, map._interiors.Count);
        return map;
    }

    /// <summary>
    /// Reachable shrinks as shelves are accepted, so later calls can return fewer cells.
    /// </summary>
    internal List<ShopReachability.Cell> Places(int room)
    {
        var result = new List<ShopReachability.Cell>();
        if (_routes == null) return result;
        for (var i = 0; i < _cells.Count; i++)
            if (_routes.Reachable[i] && _cells[i].Room == room)
                result.Add(_cells[i]);
        return result;
    }

    /// <summary>
    /// When _routes is null the counter is not touched; otherwise every call counts, so after 160
    /// calls this always returns false.
    /// </summary>
    internal bool Test(ShopExpansionPolicy.Box unit, ShopExpansionPolicy.Box clearance,
        float floor, bool twoSided) =>
        _routes != null && _trials++ < 160 &&
        _routes.TryPlace(new()
        {
            Unit = unit, Clearance = clearance, Floor = floor, TwoSided = twoSided,
        });

    internal bool Indoors(int room, Vector3 point)
    {
        foreach (var interior in _interiors)
            if (interior.Room == room && Contains(interior.Box, point)) return true;
        return false;
    }

    private static bool Contains(BoxCollider box, Vector3 point)
    {
        // Point goes into the box's local space, scale included, and is compared with half the
        // size; with size 4 and centre 0, local x 2 is inside and 2.1 is outside.
        var local = box.transform.InverseTransformPoint(point) - box.center;
        var half = box.size * 0.5f;
        return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y &&
               Mathf.Abs(local.z) <= half.z;
    }

    private void Sample()
    {
        var samples = MaximumSamples;
        for (var volume = 0; volume < _interiors.Count && samples > 0; volume++)
        {
            var interior = _interiors[volume];
            var bounds = interior.Box.bounds;
            var height = bounds.size.y;
            // Bounds are world-axis aligned; boxes under 0.5 or over 16 tall, or wider than 32 on
            // x or z, give no cells.
            if (height < 0.5f || height > 16 || bounds.size.x > 32 || bounds.size.z > 32) continue;
            // Ceiling of the minimum and floor of the maximum keep grid points inside the bounds:
            // min.x 0.3 gives index 1 (0.5), max.x 2.2 gives index 4 (2.0).
            var xc = Mathf.CeilToInt(bounds.min.x / Grid);
            var xf = Mathf.FloorToInt(bounds.max.x / Grid);
            var zc = Mathf.CeilToInt(bounds.min.z / Grid);
            var zf = Mathf.FloorToInt(bounds.max.z / Grid);
            for (var xi = xc; xi <= xf && samples > 0; xi++)
                for (var zi = zc; zi <= zf && samples > 0; zi++)
                {
                    // The budget drops for every grid point, even those that find no floor.
                    samples--;
                    var x = xi * Grid;
                    var z = zi * Grid;
                    var origin = new Vector3(x, bounds.max.y - 0.05f, z);
                    var count = Physics.RaycastNonAlloc(origin, Vector3.down, _supports,
                        height + 0.2f, ~0, QueryTriggerInteraction.Ignore);
                    // A full buffer may have dropped hits, so the column is skipped rather than
                    // judged from a partial list.
                    if (count == 0 || count >= _supports.Length) continue;
                    var floor = float.PositiveInfinity;
                    for (var i = 0; i < count; i++)
                    {
                        var hit = _supports[i];
                        // Keeps the lowest hit that is flat enough, leaves 1.65 headroom below the
                        // box top, is not under an outside floor, sits inside the box just above
                        // the point and has a clear capsule.
                        if (hit.point.y >= floor || hit.point.y + Headroom > bounds.max.y ||
                            hit.normal.y < 0.65f || SupportOutside(hit.collider) ||
                            !Contains(interior.Box, hit.point + Vector3.up * 0.12f) ||
                            !WalkClear(hit.point)) continue;
                        floor = hit.point.y;
                    }
                    if (float.IsPositiveInfinity(floor)) continue;
                    if (!_columns.TryGetValue((xi, zi), out var column))
                        _columns.Add((xi, zi), column = new(2));
                    // A floor within 0.12 of a cell already in this column, possibly from an
                    // overlapping volume, is dropped, so the first volume sampled owns it.
                    if (DuplicateFloor(column, floor)) continue;
                    column.Add(_cells.Count);
                    _cells.Add(new()
                    {
                        X = x, Y = floor, Z = z, Room = interior.Room, Volume = volume,
                    });
                }
        }
    }

    internal static bool SupportOutside(Collider collider)
    {
        // Walks from the collider up to the root; a null collider gives false.
        var transform = collider != null ? collider.transform : null;
        while (transform != null)
        {
            if (transform.name.StartsWith("OUTSIDE FLOOR", System.StringComparison.OrdinalIgnoreCase))
                return true;
            transform = transform.parent;
        }
        return false;
    }

    internal static bool OrdinaryDoorName(string name) =>
        name == "Shop Door" || name == "Shop Door(Clone)" ||
        name.StartsWith("Shop Door (", System.StringComparison.Ordinal);

    private bool DuplicateFloor(List<int> column, float floor)
    {
        foreach (var i in column)
            if (Mathf.Abs(_cells[i].Y - floor) < 0.12f) return true;
        return false;
    }

    /// <summary>
    /// Picks the room-0 cell within 0.5 of the main height that is nearest horizontally; ties keep
    /// the earlier index, and -1 means none.
    /// </summary>
    private int Anchor(Vector3 main)
    {
        var result = -1;
        var score = float.PositiveInfinity;
        for (var i = 0; i < _cells.Count; i++)
        {
            var cell = _cells[i];
            if (cell.Room != 0 || Mathf.Abs(cell.Y - main.y) > 0.5f) continue;
            var dx = cell.X - main.x;
            var dz = cell.Z - main.z;
            var distanceSquared = dx * dx + dz * dz;
            if (distanceSquared < score) { result = i; score = distanceSquared; }
        }
        return result;
    }

    private void Link(int from, int x, int z)
    {
        if (!_columns.TryGetValue((x, z), out var column)) return;
        var cell = _cells[from];
        foreach (var to in column)
        {
            var other = _cells[to];
            if (Mathf.Abs(cell.Y - other.Y) > ShopReachability.SameFloor) continue;
            var midpoint = new Vector3((cell.X + other.X) * 0.5f,
                Mathf.Max(cell.Y, other.Y), (cell.Z + other.Z) * 0.5f);
            // The ray starts 0.18 above the higher floor at the midpoint and runs 0.55, so it
            // needs flat ground between them; a gap or step prevents the link.
            if (!Physics.Raycast(midpoint + Vector3.up * 0.18f, Vector3.down, out var floor, 0.55f,
                    ~0, QueryTriggerInteraction.Ignore) ||
                floor.normal.y < 0.65f || SupportOutside(floor.collider) ||
                !WalkClear(midpoint)) continue;
            cell.Neighbors.Add(to);
            other.Neighbors.Add(from);
        }
    }

    private bool WalkClear(Vector3 point)
    {
        // Capsule ends 0.38 and 1.33 up with radius 0.32, so it covers about 0.06 to 1.65 and
        // ignores the floor and low lips.
        var count = Physics.OverlapCapsuleNonAlloc(
            point + Vector3.up * 0.38f, point + Vector3.up * 1.33f, ShopReachability.Radius,
            _hits, ~0, QueryTriggerInteraction.Ignore);
        if (count >= _hits.Length) return false;
        for (var i = 0; i < count; i++)
        {
            var collider = _hits[i];
            if (!_ordinaryDoor.TryGetValue(collider, out var ordinary))
                _ordinaryDoor[collider] = ordinary = OpenableDoor(collider);
            // Any collider that is not an openable door blocks the point.
            if (!ordinary) return false;
        }
        return true;
    }

    private static bool OpenableDoor(Collider collider)
    {
        var ordinary = false;
        var transform = collider.transform;
        while (transform != null)
        {
            // A keycard or blocked door name anywhere up to the module blocks, even if an ordinary
            // door name was also found.
            if (transform.name.StartsWith("Shop Keycard Door", System.StringComparison.Ordinal) ||
                transform.name.StartsWith("Shop Door Blocked", System.StringComparison.Ordinal))
                return false;
            if (OrdinaryDoorName(transform.name))
                ordinary = collider.attachedRigidbody != null;
            if (transform.GetComponent<Module>() != null) break;
            transform = transform.parent;
        }
        return ordinary;
    }

    private sealed class Interior { internal int Room; internal BoxCollider Box = null!; }
}

internal sealed class ShopReachability
{
    internal const float Radius = 0.32f;
    internal const float SameFloor = 0.34f;
    internal const float Headroom = 1.65f;
    internal const float ShelfHeight = 2.6f;
    private readonly List<Cell> _cells;
    private readonly List<Shelf> _shelves = [];
    private readonly int _seed;
    private readonly int[] _queue;
    private readonly bool[] _blocked;
    private readonly bool[] _trial;
    private readonly bool[] _neededVolumes;
    private readonly bool[] _visibleVolumes;
    internal bool[] Reachable { get; }

    /// <summary>
    /// Arrays are sized once from the cell count, so the cell list must not grow afterwards; seed
    /// is a cell index.
    /// </summary>
    internal ShopReachability(List<Cell> cells, int seed, int volumeCount)
    {
        _cells = cells;
        _seed = seed;
        _queue = new int[cells.Count];
        _blocked = new bool[cells.Count];
        _trial = new bool[cells.Count];
        Reachable = new bool[cells.Count];
        _neededVolumes = new bool[volumeCount];
        _visibleVolumes = new bool[volumeCount];
        Flood(Reachable, null);
        for (var i = 0; i < cells.Count; i++)
            if (Reachable[i]) _neededVolumes[cells[i].Volume] = true;
    }

    /// <summary>
    /// A failure changes only the scratch arrays; blocked cells, Reachable and the shelf list
    /// change only on success.
    /// </summary>
    internal bool TryPlace(Shelf candidate)
    {
        if (!Aisles(Reachable, candidate)) return false;
        Flood(_trial, candidate);
        if (!Aisles(_trial, candidate)) return false;
        System.Array.Clear(_visibleVolumes, 0, _visibleVolumes.Length);
        for (var i = 0; i < _cells.Count; i++)
            if (_trial[i]) _visibleVolumes[_cells[i].Volume] = true;
        for (var i = 0; i < _neededVolumes.Length; i++)
            if (_neededVolumes[i] && !_visibleVolumes[i]) return false;
        foreach (var shelf in _shelves)
            if (!Aisles(_trial, shelf)) return false;
        for (var i = 0; i < _cells.Count; i++)
            _blocked[i] |= Blocks(candidate, _cells[i]);
        System.Array.Copy(_trial, Reachable, _trial.Length);
        _shelves.Add(candidate);
        return true;
    }

    private void Flood(bool[] result, Shelf? candidate)
    {
        System.Array.Clear(result, 0, result.Length);
        // If the seed itself is blocked, every cell stays unreachable.
        if (_blocked[_seed] || Blocks(candidate, _cells[_seed])) return;
        var head = 0;
        // Cells are marked when queued, so each enters once and a queue the size of the cell list
        // is enough.
        var tail = 1;
        _queue[0] = _seed;
        result[_seed] = true;
        while (head < tail)
        {
            var from = _queue[head++];
            foreach (var to in _cells[from].Neighbors)
            {
                if (result[to] || _blocked[to] || Blocks(candidate, _cells[to])) continue;
                result[to] = true;
                _queue[tail++] = to;
            }
        }
    }

    /// <summary>
    /// Blocks when the cell's 1.65 headroom overlaps the shelf's 2.6 height and the cell lies
    /// within 0.32 (0.1024 squared) of the unit.
    /// </summary>
    private static bool Blocks(Shelf? shelf, Cell cell) =>
        shelf != null && cell.Y < shelf.Floor + ShelfHeight &&
        cell.Y + Headroom > shelf.Floor &&
        ShopExpansionPolicy.DistanceSquared(shelf.Unit, cell.X, cell.Z) < 0.1024f;

    /// <summary>
    /// Needs accessible cells on the shelf's floor, within 0.1 of the clearance box and within the
    /// unit's length plus 0.1. Bits 1 and 2 mark the two length halves on the positive across side,
    /// bits 4 and 8 the negative side; one-sided shelves need 3, two-sided need 15. Example: along
    /// -0.4, across 0.9 with HalfDepth 0.5 clears 0.82 and sets bit 1.
    /// </summary>
    private bool Aisles(bool[] accessible, Shelf shelf)
    {
        var mask = 0;
        var unit = shelf.Unit;
        for (var i = 0; i < _cells.Count; i++)
        {
            if (!accessible[i]) continue;
            var cell = _cells[i];
            if (System.Math.Abs(cell.Y - shelf.Floor) > SameFloor ||
                ShopExpansionPolicy.DistanceSquared(shelf.Clearance, cell.X, cell.Z) > 0.01f)
                continue;
            var dx = cell.X - unit.X;
            var dz = cell.Z - unit.Z;
            var along = dx * unit.LengthX + dz * unit.LengthZ;
            if (System.Math.Abs(along) > unit.HalfLength + 0.1f) continue;
            var across = dz * unit.LengthX - dx * unit.LengthZ;
            var side = along >= 0 ? 1 : 0;
            if (across >= unit.HalfDepth + Radius) mask |= 1 << side;
            if (across <= -unit.HalfDepth - Radius) mask |= 4 << side;
            var needed = shelf.TwoSided ? 15 : 3;
            if ((mask & needed) == needed) return true;
        }
        return false;
    }

    internal sealed class Cell
    {
        /// <summary>
        /// X and Z are grid positions, Y the floor height; Room indexes the rooms array and Volume
        /// the interior list.
        /// </summary>
        internal float X, Y, Z;
        internal int Room, Volume;
        internal readonly List<int> Neighbors = new(4);
    }

    internal sealed class Shelf
    {
        internal ShopExpansionPolicy.Box Unit;
        internal ShopExpansionPolicy.Box Clearance;
        internal float Floor;
        internal bool TwoSided;
    }
}
