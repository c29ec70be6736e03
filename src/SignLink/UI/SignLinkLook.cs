using CynoVex.Kit;
using SignLink.Pictures;
using UnityEngine;

namespace SignLink.UI {
    // How the ready-made window is laid out while it is SignLink's own.
    // Remembered position so SignLink can find its place again after a restart.
    internal sealed class SignLinkLook : IWindowLook {
        public float TextScale => PluginConfig.MenuScale.Value;
        /// <summary>
        /// A value from the settings tab, when set, overrides the saved setting, so a preview can
        /// show without being stored.
        /// </summary>
        public float WidthShare => SettingsTab.PreviewWidth ?? PluginConfig.MenuWidth.Value;
        public float HeightShare => SettingsTab.PreviewHeight ?? PluginConfig.MenuHeight.Value;
        public float Opacity => SettingsTab.PreviewOpacity ?? PluginConfig.MenuOpacity.Value;
        /// <summary>
        /// Writes go straight to the config entry, so the position is kept across restarts.
        /// </summary>
        public float X { get => PluginConfig.WindowX.Value; set => PluginConfig.WindowX.Value = value; }
        public float Y { get => PluginConfig.WindowY.Value; set => PluginConfig.WindowY.Value = value; }
        public void Resizing(float widthShare, float heightShare) =>
            SettingsTab.Resize(widthShare, heightShare);
        public void Resized() => SettingsTab.KeepSize();
    }
}
