/*
 * Holds one marker's state: its icon and nametag objects, networked object id, label, position,
 * portal flag and creator.
 */
using UnityEngine;

namespace soldavex.ValheimMods
{
    [System.Serializable]
    public class MarkerData
    {
        public MarkerType Type { get; set; }
        public GameObject Marker { get; set; }
        public ZDOID Zdoid { get; set; }
        public string Label { get; set; }
        public Vector3 Position { get; set; }
        public GameObject Nametag { get; set; }
        public bool IsActivePortal { get; set; }
        public long Creator { get; set; }

        /// <summary>
        /// Destroys both GameObjects, but the MarkerData object itself remains and can still be
        /// read.
        /// </summary>
        public static void Destroy(MarkerData md)
        {
            Object.Destroy(md.Marker);
            Object.Destroy(md.Nametag);
        }
    }
}
