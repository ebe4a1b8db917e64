/*
 * Runs the host, adds four map pins at growing distances, runs one frame and prints what the
 * compass made of them. Each map pin, and each pin of HUDCompass.s_dmm, is looked up under the
 * HUD's Compass/Mask/Pins by the text of its position, which gives its strip position, scale and
 * whether it is shown. The dynamic markers are then listed, and the plug-in's object is destroyed
 * to end the run.
 */
using System;
using System.Linq;
using soldavex.ValheimMods;
using UnityEngine;

namespace HUDCompassExample
{
    public static class Program
    {
        public static void Main()
        {
            Host.Start();
            Minimap map = Minimap.instance;
            // Distances from the player at the origin: Camp 100 m, Mine 120 m, Village about 206 m
            // and Far tower 900 m. Only Icon0 has a sprite in the host's map, so Camp is the only
            // pin that gets an icon.
            map.AddPin(new Vector3(0f, 0f, 100f), Minimap.PinType.Icon0, "Camp", true, false);
            map.AddPin(new Vector3(120f, 0f, 0f), Minimap.PinType.Icon3, "Mine", true, false);
            map.AddPin(new Vector3(-50f, 0f, -200f), Minimap.PinType.Icon1, "Village", true, false);
            map.AddPin(new Vector3(0f, 0f, 900f), Minimap.PinType.Icon2, "Far tower", true, false);
            Host.Frame();

            System.Console.WriteLine("Compass pins (name, position on the strip, scale, shown):");
            // Find returns null for a missing child, so if Compass, Mask or Pins is missing, the
            // next call in the chain throws.
            Transform pins = Hud.instance.m_rootObject.transform.Find("Compass").Find("Mask").Find("Pins");
            foreach (Minimap.PinData pin in map.m_pins.Concat(HUDCompass.s_dmm.PinData))
            {
                // Compass children are named after the text of the pin's position, so two pins at
                // the same spot share a name and cannot be told apart here.
                Transform t = pins.Find(pin.m_pos.ToString());
                System.Console.WriteLine(t == null ? $"  {pin.m_name,-12} not on the compass"
                    : $"  {pin.m_name,-12} x={t.localPosition.x,7:F1} scale={t.localScale.x:F2} shown={t.gameObject.activeSelf}");
            }
            System.Console.WriteLine("Dynamic map markers (type, label, position):");
            foreach (MarkerData m in HUDCompass.s_dmm.Markers.Values)
            {
                // drawn is true once a marker object exists for the entry.
                System.Console.WriteLine($"  {m.Type.Group,-8} {m.Label,-12} {m.Position} drawn={m.Marker != null}");
            }
            // The game quits: the plug-in's object is destroyed, and the mod unloads.
            UnityEngine.Object.Destroy(Host.Plugin.gameObject);
        }
    }
}
