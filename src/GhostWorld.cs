/*
 * Joins packets to the scene: converts packet points to and from vectors, finds a spawned network
 * object's component by id, and tells whether a position lies inside the generated facility. The
 * facility is the union of the generated dungeon's tile bounds, read once a round and dropped by
 * Clear.
 */
using System.Collections.Generic;
using DunGen;
using Unity.Netcode;
using UnityEngine;

namespace ZendeRen
{
    internal sealed class GhostWorld
    {
        /// <summary>
        /// Bounds of every collider under a dungeon tile; null until first read after Clear.
        /// </summary>
        private List<Bounds> facility;

        public static Vector3 VectorOf(Point point) => new Vector3(point.X, point.Y, point.Z);

        public static Point PointOf(Vector3 vector) => new Point(vector.x, vector.y, vector.z);

        /// <summary>
        /// The component of type T on the spawned network object with this id or under it; null
        /// when no session runs or the id is not spawned.
        /// </summary>
        public static T Resolve<T>(ulong id) where T : Component
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.SpawnManager == null ||
                !manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject spawned) || !spawned)
                return null;
            return spawned.GetComponentInChildren<T>();
        }

        public bool InFacility(Vector3 position)
        {
            // An empty list is read again, so a dungeon generated after the first query counts.
            if (facility == null || facility.Count == 0)
            {
                facility = new List<Bounds>();
                foreach (Tile tile in Object.FindObjectsOfType<Tile>())
                    foreach (Collider collider in tile.GetComponentsInChildren<Collider>())
                        facility.Add(collider.bounds);
            }
            foreach (Bounds bounds in facility)
                if (bounds.Contains(position))
                    return true;
            return false;
        }

        public void Clear()
        {
            facility = null;
        }
    }
}
