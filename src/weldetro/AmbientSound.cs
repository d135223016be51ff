/*
 * Copies the ambient volume from the SettingsManager singleton onto this object's sound emitter,
 * only when SetupVolume is called and an emitter is attached.
 */
using UnityEngine;

using weldetro;

namespace weldetro {
    public class AmbientSound : MonoBehaviour {

        public AmbientSound() {
        }

        void Start() {
        }

        public void SetupVolume() {

            SettingsManager sm = SettingsManager.instance;
            WeldetroSoundEmitter sse = GetComponent<WeldetroSoundEmitter>();

            if(sse) {

                sse.volume = sm.ambientVolume;

            }

        }

    }

}
