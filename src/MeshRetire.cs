/*
 * Retires meshes: outside the editor scene a mesh is destroyed at once, while in the editor it is
 * queued and destroyed only in a batch flush. Retire triggers Flush once 24 meshes are waiting.
 * Flush gathers every MeshFilter under the editor ship's parts, including inactive children, and
 * destroys only the queued meshes that no filter still shows. The static Pending list is the only
 * state, and it is shared by every caller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GaldeRo
{
    public static class MeshRetire
    {
        /// <summary>
        /// Meshes queued in the editor that wait for a reference check.
        /// </summary>
        static readonly List<Mesh> Pending = new List<Mesh>(32);
        const int FlushAt = 24;

        public static int PendingCount { get { return Pending.Count; } }

        public static void Retire(Mesh m)
        {
            if (m == null)
                return;
            if (!HighLogic.LoadedSceneIsEditor)
            {
                UnityEngine.Object.Destroy(m);
                return;
            }
            Pending.Add(m);
            // For example, the 24th queued mesh runs a flush inside this call.
            if (Pending.Count >= FlushAt)
                Flush();
        }

        public static int Flush()
        {
            if (Pending.Count == 0)
                return 0;

            // A null result means part enumeration threw. An empty list, as when there is no ship,
            // means no mesh counts as in use.
            List<MeshFilter> live = LiveFilters();
            if (live == null)
            {
                // Without a filter list nothing is destroyed and the queue is kept for a later
                // flush. Once it exceeds 256 entries, it is emptied without destroying the meshes.
                if (Pending.Count > 256)
                    Pending.Clear();
                return 0;
            }

            int destroyed = 0;
            for (int i = 0; i < Pending.Count; i++)
            {
                Mesh m = Pending[i];
                // Already destroyed meshes compare equal to null under Unity's overload, so they
                // are skipped.
                if (m == null)
                    continue;

                bool stillUsed = false;
                for (int j = 0; j < live.Count; j++)
                {
                    MeshFilter mf = live[j];
                    // This is a linear scan, so the cost grows with pending meshes times live
                    // filters.
                    if (mf != null && mf.sharedMesh == m)
                    {
                        stillUsed = true;
                        break;
                    }
                }

                if (!stillUsed)
                {
                    UnityEngine.Object.Destroy(m);
                    destroyed++;
                }
            }

            // Meshes found still in use are dropped from the queue too, and are not checked again.
            Pending.Clear();
            return destroyed;
        }

        static List<MeshFilter> LiveFilters()
        {
            var list = new List<MeshFilter>(128);
            try
            {
                if (EditorLogic.fetch != null
                    && EditorLogic.fetch.ship != null
                    && EditorLogic.fetch.ship.parts != null)
                {
                    List<Part> parts = EditorLogic.fetch.ship.parts;
                    for (int i = 0; i < parts.Count; i++)
                    {
                        Part part = parts[i];
                        if (part == null)
                            continue;
                        // Passing true includes inactive children, so hidden filters still protect
                        // their meshes.
                        MeshFilter[] mfs = part.GetComponentsInChildren<MeshFilter>(true);
                        for (int j = 0; j < mfs.Length; j++)
                            if (mfs[j] != null)
                                list.Add(mfs[j]);
                    }
                }
            }
            catch (Exception)
            {
                // Any exception throws away the partial list, so Flush destroys nothing.
                return null;
            }
            return list;
        }
    }
}
