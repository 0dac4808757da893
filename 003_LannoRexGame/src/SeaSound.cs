using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>The sound of the sea, played from places along the shore.</summary>
    public sealed class SeaSound : MonoBehaviour
    {
        /// <summary>The most voices there are to share the water between.</summary>
        public const int MostSources = 5;

        /// <summary>The recording of the sea that is played when it can be loaded.</summary>
        public const string Recording = "LannoRex/RecordedAmbience/sfx-ambient-water_ocean_0-0_lp";

        /// <summary>The level of the loop that is made here, beside the one that is recorded.</summary>
        [Tooltip("The level of the loop made by arithmetic."), Range(0f, 1f)]public float level=0.3f;

        /// <summary>The level of the recording.</summary>
        [Tooltip("The level of the recording. It is a quieter file than the loop made here (an RMS of 0.026 a channel against 0.096), so it plays higher, at about the same loudness: two channels at 0.8 carry the power of the one at 0.3."), Range(0f, 1f)]
        public float recordedLevel=0.8f;

        /// <summary>At about this far off, the sea is at full power.</summary>
        const float FullAt=30f;

        /// <summary>At this far off, the sea is gone.</summary>
        const float GoneAt=600f;

        /// <summary>
        /// Shared by every SeaSound, so the clip is loaded or made once for all of them.
        /// </summary>
        static AudioClip s_clip;static bool s_recorded;
        static bool s_asked;static ResourceRequest s_asking;
        static Task<float[]> s_making;
        readonly List<AudioSource> _sources=new List<AudioSource>();
        Vector3[] _places;GameAudio _gameAudio;

        /// <summary>True when the recording of the sea is on; false while the loop made here is what plays.</summary>
        public static bool IsRecorded=>s_recorded;

        /// <summary>
        /// Clears the shared state when play begins, so a run with domain reload off does not keep
        /// an old clip or a finished request.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Forget(){s_clip=null;s_recorded=false;s_asked=false;s_asking=null;s_making=null;}

        /// <summary>Stands the voices where the shore meets the water.</summary>
        /// <param name="places">Up to MostSources places.</param>
        public void Stand(Vector3[] places){_places=places;}

        void Update()
        {
            // Until Begin succeeds, nothing else runs; once voices exist Begin is never called
            // again, so later calls to Stand do not move them.
            if(_sources.Count==0&&!Begin())return;
            if(_gameAudio==null)_gameAudio=UnityEngine.Object.FindFirstObjectByType<GameAudio>();
            float heard=(s_recorded?recordedLevel:level)*(_gameAudio!=null?_gameAudio.AmbientMasterVolume:.7f);
            for(int i=0;i<_sources.Count;i++)
            {
                var source=_sources[i];
                source.volume=heard;
                // A level of zero stops the voices rather than leaving them playing silent.
                if(heard>0f&&!source.isPlaying)source.Play();
                else if(heard<=0f&&source.isPlaying)source.Stop();
            }
        }

        /// <summary>Makes the voices once there is a shore to stand at and a clip to play.</summary>
        bool Begin()
        {
            if(_places==null||_places.Length==0)return false;
            if(s_clip==null&&!Find())return false;
            // Places past MostSources are ignored.
            for(int i=0;i<_places.Length&&i<MostSources;i++)
            {
                var voice=new GameObject("Surf "+(i+1));
                voice.transform.SetParent(transform,false);
                voice.transform.position=_places[i];
                var source=voice.AddComponent<AudioSource>();
                source.clip=s_clip;source.loop=true;source.playOnAwake=false;
                source.spatialBlend=1f;
                source.rolloffMode=AudioRolloffMode.Logarithmic;
                source.minDistance=FullAt;source.maxDistance=GoneAt;
                source.dopplerLevel=0f;source.spread=60f;source.volume=0f;
                // Spreads the voices' starts evenly through the loop so they do not sound in step:
                // with 3 places and 1,000 samples they start at 0, 333 and 666. The long keeps
                // samples times index from overflowing.
                source.timeSamples=(int)((long)s_clip.samples*i/Mathf.Max(1,_places.Length))%s_clip.samples;
                _sources.Add(source);
            }
            return _sources.Count>0;
        }

        /// <summary>
        /// Asks once for the recording; if it is missing, makes a 26-second loop on a worker thread
        /// instead. Returns false while either is still under way, so callers try again next frame.
        /// </summary>
        bool Find()
        {
            if(!s_asked)
            {
                s_asked=true;
                s_asking=Resources.LoadAsync<AudioClip>(Recording);
            }
            if(s_asking!=null)
            {
                if(!s_asking.isDone)return false;
                s_clip=s_asking.asset as AudioClip;
                s_recorded=s_clip!=null;
                s_asking=null;
                if(s_recorded)return true;
            }
            if(s_making==null)s_making=Task.Run(()=>ProceduralSounds.Surf(26f));
            if(!s_making.IsCompleted)return false;
            // A failed loop turns this component off, so it is not tried again every frame.
            if(s_making.IsFaulted||s_making.IsCanceled){s_making=null;enabled=false;return false;}
            var samples=s_making.Result;s_making=null;
            // AudioClip.Create must run on the main thread, which is why it waits here rather than
            // in the task.
            s_clip=AudioClip.Create("Surf",samples.Length,1,44100,false);
            s_clip.SetData(samples,0);
            return true;
        }
    }
}
