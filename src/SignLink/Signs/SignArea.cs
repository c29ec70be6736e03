using System.Collections.Generic;
using UnityEngine;

namespace SignLink.Signs
{
    /// <summary>
    /// What the signs already placed around a point cost to save.
    /// </summary>
    internal static class SignArea
    {
        /// <summary>
        /// What the mod's own loaded signs within reach of a point hold, leaving out the given ones,
        /// and how many of them are not copies.
        /// </summary>
        public static long Others(Vector3 at, ICollection<Sign> except, out int stacks)
        {
            long sum = 0;
            stacks = 0;
            // compared with the squared distance
            const float Reach = 10000f;
            // A HashSet is used as is, and any other collection is copied into one. A null
            // collection skips nothing.
            ICollection<Sign> skip = except is HashSet<Sign> ? except : (except == null ? null : new HashSet<Sign>(except));
            foreach (var sign in SignFinder.Loaded())
            {
                if (sign == null || skip != null && skip.Contains(sign)) continue;
                if ((sign.transform.position - at).sqrMagnitude > Reach) continue;
                var zdo = SignFinder.Zdo(sign);
                if (zdo == null || !SignMarks.IsSignLinks(sign)) continue;
                var anim = zdo.GetByteArray(Animation.StoredAnims.Key, null);
                // Each sign costs 100, plus its text, plus its animation and 8 more when it has
                // one.
                sum += SignLink.Pictures.SaveCost.PerSign
                       + SignText.TextBytes(sign)
                       + (anim != null && anim.Length > 0 ? anim.Length + 8 : 0);
                // Copies add to the cost but are not counted in stacks.
                if (!SignMarks.IsCopy(zdo)) stacks++;
            }

            return sum;
        }
    }
}
