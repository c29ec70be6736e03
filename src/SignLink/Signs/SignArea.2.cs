using System.Collections.Generic;
using UnityEngine;
using SignLink.Animation;

namespace SignLink.Signs
{
    /// <summary>
    /// What the other signs of this mod around a place cost in the save.
    /// </summary>
    internal static class SignArea
    {
        /// <summary>
        /// The save bytes of the mod's signs within 100 metres of <paramref name="at"/>,
        /// leaving out <paramref name="except"/>, and how many of them are not copies.
        /// </summary>
        public static long Others(Vector3 at, ICollection<Sign> except, out int stacks)
        {
            long bytes = 0;
            stacks = 0;
            // 100 metres squared, so distances compare without a square root.
            float reachSqr = 10000f;
            // A list passed in is turned into a set once, so each lookup is not a linear scan.
            ICollection<Sign> skip = except != null && !(except is HashSet<Sign>) ? new HashSet<Sign>(except) : except;
            foreach (Sign sign in SignFinder.Loaded())
            {
                if (!sign) { continue; }
                if (skip != null && skip.Contains(sign)) { continue; }
                if ((sign.transform.position - at).sqrMagnitude > reachSqr) { continue; }
                ZDO zdo = SignFinder.Zdo(sign);
                if (zdo == null || !SignMarks.IsSignLinks(sign)) { continue; }
                byte[] anims = zdo.GetByteArray(StoredAnims.Key, null);
                // Each sign is costed at 100 bytes plus its text, plus its animation bytes and 8
                // when it has any.
                bytes += SignLink.Pictures.SaveCost.PerSign + SignText.TextBytes(sign) + (anims != null && anims.Length != 0 ? anims.Length + 8 : 0);
                // Copies add to the bytes but are not counted among the stacks.
                if (!SignMarks.IsCopy(zdo)) { stacks++; }
            }
            return bytes;
        }
    }
}
