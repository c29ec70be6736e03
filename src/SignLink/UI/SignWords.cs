using UnityEngine;

namespace SignLink.UI {
    /// Small words about a sign, kept apart from the interface.
    internal static class SignWords {
        /// Metres from the player, for the title above a sign.
        public static string Distance(Sign s) {
            // The title is empty when there is no local player or the sign is gone; Unity's bool
            // test also treats destroyed objects as absent.
            var me = Player.m_localPlayer;
            if (!me || !s) return "";
            var away = Vector3.Distance(me.transform.position, s.transform.position);
            // Rounded to whole metres, so 12.6 reads "13 m away".
            return string.Format("{0:0} m away", away);
        }
    }
}
