using HarmonyLib;
using UnityEngine;

namespace Belvodex
{
    /// <summary>
    /// How much a train collides with: all, only creatures, or nothing.
    /// </summary>
    public enum Hits
    {
        Everything,
        MobsOnly,
        Nothing
    }

    public struct Step
    {
        public Line line;
        // Which end of that line the train leaves by.
        public bool fromA;
    }
}
