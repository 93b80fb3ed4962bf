// Stand-in for the DunGen dungeon generator (not the real library): plain components and lists, no
// generation. A host builds a "generated" dungeon by adding Tile components to room objects (fixtures
// found with GetComponentInParent<Tile>() then count as inside the dungeon), Doorway components to
// doors, and registering them with a Dungeon (dungeon.AddTile, dungeon.Connect).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public enum GenerationStatus { NotStarted, PreProcessing, TileInjection, MainPath, Branching, BranchPruning, InstantiatingTiles, PostProcessing, Complete, Failed }

    /// <summary>One room or corridor piece of a dungeon.</summary>
    public class Tile : MonoBehaviour
    {
        public List<Doorway> AllDoorways = new List<Doorway>();
        public List<Doorway> UsedDoorways = new List<Doorway>();
        public List<Doorway> UnusedDoorways = new List<Doorway>();
        public Dungeon Dungeon { get; internal set; }
        public int Depth { get; set; }
        public bool IsOnMainPath { get; set; } = true;
    }

    /// <summary>A doorway of a tile; ConnectedDoorway is the one on the neighbouring tile.</summary>
    public class Doorway : MonoBehaviour
    {
        public Tile Tile { get; set; }
        public Doorway ConnectedDoorway { get; set; }
        public GameObject UsedDoorPrefabInstance { get; set; }
        public bool HideConditionalObjects { get; set; }
        public bool IsLocked { get; set; }
    }

    public sealed class DoorwayConnection
    {
        public Doorway A { get; }
        public Doorway B { get; }
        public DoorwayConnection(Doorway a, Doorway b) { A = a; B = b; }
    }

    /// <summary>A generated dungeon: its tiles, doors and connections.</summary>
    public class Dungeon : MonoBehaviour
    {
        readonly List<Tile> tiles = new List<Tile>();
        readonly List<GameObject> doors = new List<GameObject>();
        readonly List<DoorwayConnection> connections = new List<DoorwayConnection>();

        public IReadOnlyList<Tile> AllTiles => tiles;
        public IReadOnlyList<Tile> MainPathTiles => tiles.FindAll(t => t.IsOnMainPath);
        public IReadOnlyList<Tile> BranchPathTiles => tiles.FindAll(t => !t.IsOnMainPath);
        public IReadOnlyList<GameObject> Doors => doors;
        public IReadOnlyList<DoorwayConnection> Connections => connections;

        /// <summary>Host: adds a tile (and its doorways' tile link).</summary>
        public Tile AddTile(Tile tile)
        {
            if (!tiles.Contains(tile)) tiles.Add(tile);
            tile.Dungeon = this;
            foreach (Doorway doorway in tile.AllDoorways) doorway.Tile = tile;
            return tile;
        }

        /// <summary>Host: links two doorways (optionally with a door object between them).</summary>
        public DoorwayConnection Connect(Doorway a, Doorway b, GameObject door = null)
        {
            a.ConnectedDoorway = b; b.ConnectedDoorway = a;
            foreach (Doorway d in new[] { a, b })
                if (d.Tile != null)
                {
                    if (!d.Tile.AllDoorways.Contains(d)) d.Tile.AllDoorways.Add(d);
                    if (!d.Tile.UsedDoorways.Contains(d)) d.Tile.UsedDoorways.Add(d);
                    d.Tile.UnusedDoorways.Remove(d);
                }
            if (door != null) { doors.Add(door); a.UsedDoorPrefabInstance = b.UsedDoorPrefabInstance = door; }
            var connection = new DoorwayConnection(a, b);
            connections.Add(connection);
            return connection;
        }

        public void Clear() { tiles.Clear(); doors.Clear(); connections.Clear(); }
    }

    /// <summary>Holds the current dungeon; Generate only reports status changes (nothing is built).</summary>
    public class DungeonGenerator
    {
        public Dungeon CurrentDungeon { get; set; }
        public GameObject Root { get; set; }
        public int Seed { get; set; }
        public bool ShouldRandomizeSeed { get; set; } = true;
        public GenerationStatus Status { get; private set; } = GenerationStatus.NotStarted;
        public bool IsGenerating => Status != GenerationStatus.NotStarted && Status != GenerationStatus.Complete && Status != GenerationStatus.Failed;
        public event Action<DungeonGenerator, GenerationStatus> OnGenerationStatusChanged;

        /// <summary>Host: sets Status and raises OnGenerationStatusChanged.</summary>
        public void SetStatus(GenerationStatus status) { Status = status; OnGenerationStatusChanged?.Invoke(this, status); }

        public bool Generate()
        {
            SetStatus(GenerationStatus.PreProcessing);
            SetStatus(CurrentDungeon != null ? GenerationStatus.Complete : GenerationStatus.Failed);
            return Status == GenerationStatus.Complete;
        }
    }

    /// <summary>The scene component that owns a DungeonGenerator.</summary>
    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
        public bool GenerateOnStart = true;
        public GameObject Root;
        public void Generate() => Generator.Generate();
    }
}
