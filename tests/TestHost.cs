using System;
using System.Linq;
using BepInEx.Configuration;
using HUDCompassExample;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HUDCompassTests
{
    /// <summary>One plug-in, started once by the example's host, shared by all tests in sequence.</summary>
    public abstract class HostTest
    {
        protected HostTest() => Host.Start();

        protected static Minimap Map => Minimap.instance;

        protected static ConfigEntry<T> Entry<T>(string section, string key)
            => Host.Plugin.Config.Bind(section, key, default(T));

        /// <summary>Sets a setting as a user would, and gives it back its old value on dispose.</summary>
        protected static IDisposable Setting<T>(string section, string key, T value)
        {
            ConfigEntry<T> entry = Entry<T>(section, key);
            T old = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = old);
        }

        sealed class Restore : IDisposable
        {
            readonly Action m_undo;
            public Restore(Action undo) => m_undo = undo;
            public void Dispose() => m_undo();
        }

        protected static Transform CompassRoot => Hud.instance.m_rootObject.transform.Find("Compass");
        protected static Transform CompassStrip => CompassRoot.Find("Mask").Find("Image");

        /// <summary>The compass object of the pin at that position, after one frame.</summary>
        protected static Transform CompassPin(Vector3 pos) => CompassRoot.Find("Mask").Find("Pins").Find(pos.ToString());

        protected static Minimap.PinData[] AddPins(params (string name, Vector3 pos)[] pins)
            => pins.Select(p => Map.AddPin(p.pos, Minimap.PinType.Icon3, p.name, true, false)).ToArray();

        protected static void RemovePins(Minimap.PinData[] pins)
        {
            foreach (Minimap.PinData pin in pins) Map.RemovePin(pin);
        }
    }
}
