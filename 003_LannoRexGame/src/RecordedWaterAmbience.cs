/*
 * Loads a looping water recording at start and plays it as 3D sound from this object, beginning at
 * a random sample. Each late update then sets its volume to level times the GameAudio's ambient
 * master volume, or times 0.7 when no GameAudio exists. If the clip fails to load, no source is
 * made and nothing plays.
 */
using UnityEngine;

namespace LannoRex.Game
{
    public sealed class RecordedWaterAmbience : MonoBehaviour
    {
        [Range(0f, 1f)]public float level=0.22f;
        AudioSource _source;GameAudio _gameAudio;

        void Start()
        {
            var clip=Resources.Load<AudioClip>("LannoRex/RecordedAmbience/sfx-ambient-water_0-0_lp");
            if(clip==null)return;
            _source=gameObject.AddComponent<AudioSource>();
            _source.clip=clip;_source.loop=true;_source.playOnAwake=false;
            _source.spatialBlend=1f;_source.rolloffMode=AudioRolloffMode.Logarithmic;
            _source.minDistance=3f;_source.maxDistance=55f;_source.dopplerLevel=0f;
            _gameAudio=Object.FindFirstObjectByType<GameAudio>();
            _source.volume=level*(_gameAudio!=null?_gameAudio.AmbientMasterVolume:.7f);
            if(clip.samples>0)_source.timeSamples=Random.Range(0,clip.samples);
            _source.Play();
        }

        void LateUpdate()
        {
            if(_source==null)return;
            // While no GameAudio has been found, this searches again every frame, so one that
            // appears after Start is still picked up.
            if(_gameAudio==null)_gameAudio=Object.FindFirstObjectByType<GameAudio>();
            _source.volume=level*(_gameAudio!=null?_gameAudio.AmbientMasterVolume:.7f);
        }
    }
}
