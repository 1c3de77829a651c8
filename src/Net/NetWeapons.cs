using HeadPoper.Weapons;

namespace HeadPoper.Net {
    /// <summary>
    /// Weapon ids ↔ the 1-byte wire index carried by fire/verdict messages.
    /// </summary>
    public static class NetWeapons {
        /// <summary>Wire index for no weapon or an unknown id.</summary>
        public const byte None = 255;

        public static byte Index(string id) {
            if (string.IsNullOrEmpty(id)) return None;
            var all = WeaponRegistry.All;
            // i < None keeps valid indices at 0..254, so no weapon encodes as the None marker.
            // Registry entries from 255 on always encode as None.
            for (int i = 0; i < all.Count && i < None; i++)
                if (all[i].id == id) return (byte)i;
            return None;
        }

        /// <summary>Null for <see cref="None"/> or an index outside THIS
        /// client's weapon set.</summary>
        public static WeaponDefinition Get(byte index) {
            var all = WeaponRegistry.All;
            // Index and Get agree only while both peers have the same registry order.
            return index < all.Count ? all[index] : null;
        }
    }
}
