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
            map.AddPin(new Vector3(0f, 0f, 100f), Minimap.PinType.Icon0, "Camp", true, false);
            map.AddPin(new Vector3(120f, 0f, 0f), Minimap.PinType.Icon3, "Mine", true, false);
            map.AddPin(new Vector3(-50f, 0f, -200f), Minimap.PinType.Icon1, "Village", true, false);
            map.AddPin(new Vector3(0f, 0f, 900f), Minimap.PinType.Icon2, "Far tower", true, false);
            Host.Frame();

            Console.WriteLine("Compass pins (strip x, scale, shown):");
            Transform pins = Hud.instance.m_rootObject.transform.Find("Compass").Find("Mask").Find("Pins");
            foreach (Transform pin in pins)
            {
                Console.WriteLine($"  {pin.name,-28} x={pin.localPosition.x,8:F1} scale={pin.localScale.x:F2} shown={pin.gameObject.activeSelf}");
            }
            Console.WriteLine("Dynamic map markers (type, label, position):");
            foreach (MarkerData m in HUDCompass.s_dmm.Markers.Values)
            {
                Console.WriteLine($"  {m.Type.Group,-8} {m.Label,-12} {m.Position} drawn={m.Marker != null}");
            }
        }
    }
}
