using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>The sound of the streams, played from the places they are heard at.</summary>
    public sealed class WaterSound : MonoBehaviour
    {
        /// <summary>The recording of water that is played when it can be loaded.</summary>
        public const string Recording="LannoRex/RecordedAmbience/sfx-ambient-water_0-0_lp";
        /// <summary>The level of the loop that is made here, beside the one that is recorded.</summary>
        [Tooltip("The level of the loop made by arithmetic."),Range(0f,1f)]public float level=0.1f;

        /// <summary>The level of the recording. It is a quiet file (an RMS of 0.013 a channel), so it plays higher than the loop made here, at about the same loudness.</summary>
        [Tooltip("The level of the recording. It is a quiet file (an RMS of 0.013 a channel), so it plays higher than the loop made here, at about the same loudness."),Range(0f,1f)]
        public float recordedLevel=0.6f;

        /// <summary>At about this far off, the water is at full power.</summary>
        public const float FullAt=5f;

        /// <summary>At this far off, the water is gone.</summary>
        public const float GoneAt=70f;

        /// <summary>
        /// The keys the custom roll-off is drawn through, in metres; denser near the source, where
        /// the fall is steepest.
        /// </summary>
        static readonly float[] CurveDistances={0f,5f,7.5f,10f,15f,25f,42f,56f,70f};

        /// <summary>
        /// Shared by every WaterSound, so the recording is loaded or the loop made once.
        /// </summary>
        static AudioClip s_clip;
        static bool s_recorded;
        static bool s_asked;
        static ResourceRequest s_asking;
        static Task<float[]> s_making;
        readonly List<AudioSource> _sources=new List<AudioSource>();
        Vector3[] _places=new Vector3[0];
        float[] _loudness=new float[0];
        GameAudio _gameAudio;
        /// <summary>
        /// True at first so Update does nothing until Stand gives it places.
        /// </summary>
        bool _placed=true;

        /// <summary>True when the recording of water is on; false while the loop made here is what plays.</summary>
        public static bool IsRecorded=>s_recorded;

        /// <summary>How many places are heard.</summary>
        public int Places=>_places.Length;

        /// <summary>
        /// Clears the shared state when play begins, so a run with domain reload off does not keep
        /// an old clip or a finished request.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Forget(){s_clip=null;s_recorded=false;s_asked=false;s_asking=null;s_making=null;}

        /// <summary>Stands sources where the streams are, each at its own loudness.</summary>
        /// <param name="places">The places the water is heard at.</param>
        /// <param name="loudness">How loud each one is on its own, a scale of about one.</param>
        public void Stand(Vector3[] places,float[] loudness)
        {
            _places=places??new Vector3[0];
            // Loudness of the wrong length is replaced by ones rather than read past its end.
            _loudness=loudness!=null&&loudness.Length==_places.Length?loudness:Ones(_places.Length);
            // Sources are moved in Update, not here, since the clip may not be ready yet.
            _placed=false;
        }

        void Update()
        {
            if(!_placed&&!Place())return;
            if(_sources.Count==0)return;
            // The parent's GameAudio is preferred to any other in the scene.
            if(_gameAudio==null)_gameAudio=GetComponentInParent<GameAudio>();
            if(_gameAudio==null)_gameAudio=Object.FindFirstObjectByType<GameAudio>();
            float heard=(s_recorded?recordedLevel:level)*(_gameAudio!=null?_gameAudio.AmbientMasterVolume:.7f);
            for(int i=0;i<_sources.Count;i++)
            {
                var source=_sources[i];
                // Loudness can be up to 1.3, so the product is clamped to a volume of at most 1.
                float volume=Mathf.Clamp01(heard*_loudness[i]);
                source.volume=volume;
                if(volume>0&&!source.isPlaying)
                {
                    // A random start on each restart keeps sources from sounding in step.
                    if(s_clip!=null&&s_clip.samples>0)source.timeSamples=Random.Range(0,s_clip.samples);
                    source.Play();
                }
                else if(volume<=0&&source.isPlaying)source.Stop();
            }
        }

        bool Place()
        {
            // With no places no clip is needed, and the loop below only removes every source.
            if(_places.Length>0&&s_clip==null&&!Find())return false;
            // Extra sources are taken from the end so the rest keep their index, which matches
            // their loudness.
            while(_sources.Count>_places.Length)
            {
                var extra=_sources[_sources.Count-1];_sources.RemoveAt(_sources.Count-1);
                if(extra!=null)Destroy(extra.gameObject);
            }
            for(int i=0;i<_places.Length;i++)
            {
                if(i==_sources.Count)_sources.Add(Source(i));
                var source=_sources[i];
                source.transform.position=_places[i];
                // A source made before the clip was ready gets it here; changing clip needs a stop
                // first.
                if(source.clip!=s_clip)
                {
                    source.Stop();
                    source.clip=s_clip;
                }
                // When places is not empty, s_clip is set by now, so this cannot read a null clip.
                if(!source.isPlaying&&s_clip.samples>0)source.timeSamples=Random.Range(0,s_clip.samples);
            }
            _placed=true;
            return true;
        }

        /// <summary>
        /// The source starts silent; Update sets its volume and plays it.
        /// </summary>
        AudioSource Source(int index)
        {
            var voice=new GameObject("Water "+(index+1));
            voice.transform.SetParent(transform,false);
            var source=voice.AddComponent<AudioSource>();
            source.loop=true;source.playOnAwake=false;
            source.spatialBlend=1f;source.dopplerLevel=0f;source.spread=90f;
            // A low priority, so these are the first voices dropped when too many play.
            source.priority=200;
            source.minDistance=FullAt;source.maxDistance=GoneAt;
            // Custom roll-off so the fall matches WaterSoundPlaces.Falloff rather than the
            // built-in curve.
            source.rolloffMode=AudioRolloffMode.Custom;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff,Falloff());
            source.volume=0f;
            return source;
        }

        static AnimationCurve s_falloff;

        /// <summary>The voice's fall of volume with distance, following WaterSoundPlaces.Falloff.</summary>
        static AnimationCurve Falloff()
        {
            // One curve is shared by every source.
            if(s_falloff!=null)return s_falloff;
            var keys=new Keyframe[CurveDistances.Length];
            var gains=new float[CurveDistances.Length];
            for(int i=0;i<gains.Length;i++)gains[i]=WaterSoundPlaces.Falloff(CurveDistances[i],FullAt,GoneAt);
            for(int i=0;i<keys.Length;i++)
            {
                // The curve's time runs 0 to 1 across maxDistance, so distances are divided by
                // GoneAt.
                float time=CurveDistances[i]/GoneAt;
                // Tangents are the slopes of straight lines to the neighbouring keys, in the same
                // 0-to-1 time, so the curve does not overshoot between keys; the ends are flat.
                float entering=i>0?(gains[i]-gains[i-1])/((CurveDistances[i]-CurveDistances[i-1])/GoneAt):0f;
                float leaving=i<keys.Length-1?(gains[i+1]-gains[i])/((CurveDistances[i+1]-CurveDistances[i])/GoneAt):0f;
                keys[i]=new Keyframe(time,gains[i],entering,leaving);
            }
            s_falloff=new AnimationCurve(keys);
            return s_falloff;
        }

        /// <summary>
        /// Asks once for the recording; if it is missing, makes a 10-second loop on a worker
        /// thread. Returns false while either is still under way.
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
            if(s_making==null)s_making=Task.Run(()=>ProceduralSounds.Brook(10f));
            if(!s_making.IsCompleted)return false;
            // A failed loop turns this component off, so it is not tried again every frame.
            if(s_making.IsFaulted||s_making.IsCanceled){s_making=null;enabled=false;return false;}
            var samples=s_making.Result;s_making=null;
            s_clip=AudioClip.Create("Brook",samples.Length,1,44100,false);
            s_clip.SetData(samples,0);
            return true;
        }

        static float[] Ones(int count)
        {
            var result=new float[count];
            for(int i=0;i<count;i++)result[i]=1f;
            return result;
        }
    }
}
