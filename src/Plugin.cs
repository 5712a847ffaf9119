using BepInEx;
using FishNet;

namespace CustomRadioFramework
{
    /// <summary>
    /// The plug-in's entry point: builds the radio's parts on load and drives them each frame.
    /// </summary>
    [BepInPlugin("custom.radio.framework", "Custom Radio Framework", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// When the user last changed the playback locally; network echoes are ignored for 0.8 s after it.
        /// </summary>
        public static float LocalIgnoreNetworkTime = -1f;

        internal CustomRadioAudioController audio;
        internal CustomRadioNetworkService network;
        internal CustomRadioUI ui;

        private void Awake()
        {
            audio = new CustomRadioAudioController(this);
            network = new CustomRadioNetworkService(this, audio);
            ui = new CustomRadioUI(this, network, audio);
        }

        private void Update()
        {
            // FishNet's managers exist only once the game has created its NetworkManager;
            // RegisterCallbacks guards itself against a second registration.
            if (InstanceFinder.NetworkManager != null) network.RegisterCallbacks();
            network.ProcessTimeouts();
            ui.HandleInput();
        }

        private void OnGUI() => ui.DrawUI();

        private void OnDestroy() => network.UnregisterCallbacks();
    }
}
