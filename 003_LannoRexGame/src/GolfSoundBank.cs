using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game
{
	/// <summary>
	/// On-demand loader for the named cues packed on disk: every clip
	/// under <c>Assets/Resources/LannoRex/GolfSounds/&lt;Category&gt;/</c> is
	/// picked at random per request and leveled from its own measured
	/// loudness. Missing categories return null so the procedural fallbacks
	/// stay in force.
	/// </summary>
	public sealed class GolfSoundBank
	{
		public const string Root = "LannoRex/GolfSounds/";

		/// <summary>The boost never lets a copy peak above this: loudness
		/// correction that clipped would trade one complaint for another.</summary>
		const float PeakCeiling = 0.95f;

		/// <summary>Interleaved samples handled per slice.</summary>
		const int SliceSamples = 65536;

		/// <summary>Slices run per <see cref="Pump"/> call.</summary>
		const int SlicesPerFrame = 1;

		/// <summary>How long decodes are waited for before a category is
		/// measured anyway: a clip that never loads must not hold the
		/// category back.</summary>
		const float LoadingPatienceSeconds = 10f;

		/// <summary>Categories by name, warmed or warming.</summary>
		readonly Dictionary<string, Takes> _categories = new Dictionary<string, Takes>();

		/// <summary>Categories still warming; the first entry is stepped first.</summary>
		readonly List<Takes> _warming = new List<Takes>();

		/// <summary>Boosted copies this bank owns: destroying the clips
		/// releases their sample buffers.</summary>
		readonly List<AudioClip> _copies = new List<AudioClip>();

		/// <summary>Time of the loudest frame per measured clip, in seconds.</summary>
		readonly Dictionary<AudioClip, float> _peaks = new Dictionary<AudioClip, float>();

		/// <summary>Warming progress of one category.</summary>
		enum Stage { Waiting, Loading, Measuring, Copying, Ready }

		/// <summary>Mutable warming state of one category.</summary>
		sealed class Takes
		{
			/// <summary>Resource folder under <see cref="Root"/>.</summary>
			public string Category;

			/// <summary>The cue's target loudness; 0 levels nothing.</summary>
			public float Loudness;

			public Stage Stage;
			/// <summary>Realtime when the decodes were asked for.</summary>
			public float AskedAt;

			/// <summary>Per-take boost; scales copied samples in <see cref="CopySlice"/>.</summary>
			public float[] Boost;

			/// <summary>Index of the take being measured or copied (may equal Clips.Length).</summary>
			public int Take;

			/// <summary>Frames done within that take, in either stage.</summary>
			public int Done;

			/// <summary>Boosted copy being written for the current take.</summary>
			public AudioClip Copy;

			/// <summary>Meter being fed the current take; null when no loudness target is set.</summary>
			public LoudnessMeter Meter;

			/// <summary>The category's takes; a boosted take is replaced by its
			/// copy once that copy is written.</summary>
			public AudioClip[] Clips = new AudioClip[0];

			/// <summary>Parallel to Clips: playback volume of each take.</summary>
			public float[] Volume = new float[0];

			/// <summary>Length of each take, seconds; 0 for a missing clip.</summary>
			public float[] Seconds = new float[0];

			/// <summary>Index of the take last played, so a repeat can be
			/// steered to another. -1 before the first pick.</summary>
			public int Last = -1;
		}

		/// <summary>Cached answer for <see cref="Installed"/>.</summary>
		static bool? s_installed;

		/// <summary>Whether any named clips shipped, judged by the "Cup" folder.</summary>
		public static bool Installed
		{
			// The result is cached after the first call, so clips added to Resources later are not
			// seen.
			get { return s_installed ?? (bool)(s_installed = Resources.LoadAll<AudioClip>(Root + "Cup").Length > 0); }
		}

		/// <summary>True once no category is warming.</summary>
		public bool IsWarm { get { return _warming.Count == 0; } }

		/// <summary>Whether a category has any clips, without warming anything.</summary>
		public bool Has(string category)
		{
			if (string.IsNullOrEmpty(category)) return false;
			Takes takes;
			// A Waiting entry has not loaded its clips yet, so its empty Clips array says nothing
			// and the folder is asked directly.
			if (_categories.TryGetValue(category, out takes) && takes.Stage != Stage.Waiting)
				return takes.Clips.Length > 0;
			return Resources.LoadAll<AudioClip>(Root + category).Length > 0;
		}

		/// <summary>Puts a category in the warming queue without waiting.</summary>
		public void Warm(string category, float loudness)
		{
			if (string.IsNullOrEmpty(category) || _categories.ContainsKey(category)) return;
			var takes = new Takes { Category = category, Loudness = loudness };
			_categories[category] = takes;
			_warming.Add(takes);
		}

		/// <summary>Advances warming by this frame's slice budget: starts one
		/// waiting category's decodes, begins measuring categories whose
		/// decodes are in, and drops the ones that are ready.</summary>
		public void Pump()
		{
			// The first loop starts at most one Waiting category per call, which limits
			// Resources.LoadAll cost to one folder per frame.
			if (_warming.Count == 0) return;
			// One waiting category is started per call.
			for (int i = 0; i < _warming.Count; i++)
				if (_warming[i].Stage == Stage.Waiting) { Begin(_warming[i]); break; }
			// The budget is shared across categories, so earlier entries in _warming, including
			// ones moved to the front by Get, are sliced first.
			int budget = SlicesPerFrame;
			for (int i = 0; i < _warming.Count; i++)
			{
				Takes takes = _warming[i];
				if (takes.Stage == Stage.Loading && AllLoaded(takes, true)) StartMeasuring(takes);
				while (budget > 0 && (takes.Stage == Stage.Measuring || takes.Stage == Stage.Copying))
				{ Slice(takes); budget--; }
				// Index is stepped back after removal so the next entry is not skipped.
				if (takes.Stage == Stage.Ready) _warming.RemoveAt(i--);
			}
		}

		/// <summary>Picks one clip of a category at random, avoiding the one
		/// picked last, and returns the volume to play it at. A category not
		/// yet known is started now; null until the category is
		/// <see cref="Stage.Ready"/>.</summary>
		public AudioClip Pick(string category, float loudness, out float volume)
		{
			return Pick(category, loudness, out volume, 0f);
		}

		/// <summary>
		/// A longest of 0 or less disables the length filter.
		/// </summary>
		public AudioClip Pick(string category, float loudness, out float volume, float longest)
		{
			volume = 1f;
			if (string.IsNullOrEmpty(category)) return null;
			Takes takes = Get(category, loudness);
			int count = takes.Clips.Length;
			if (takes.Stage != Stage.Ready || count == 0) return null;
			// Clips longer than the longest asked are passed over; when a cue lists
			// only clips that long, every one is a candidate.
			int candidates = count;
			if (longest > 0f)
			{
				int fits = 0;
				for (int i = 0; i < count; i++) if (takes.Seconds[i] <= longest) fits++;
				// When no take fits, the filter is dropped (longest = 0) so Nth counts every take,
				// not an empty set.
				if (fits > 0) candidates = fits; else longest = 0f;
			}
			int nth = Random.Range(0, candidates);
			int pick = Nth(takes, nth, longest);
			// For a re-pick, an offset of 1 to candidates-1 is added mod candidates, so the result
			// never equals nth; e.g. with 3 candidates and nth 1, the result is 2 or 0.
			if (candidates > 1 && pick == takes.Last)
				pick = Nth(takes, (nth + 1 + Random.Range(0, candidates - 1)) % candidates, longest);
			takes.Last = pick;
			volume = takes.Volume[pick];
			return takes.Clips[pick];
		}

		/// <summary>Time of a clip's loudest frame, in seconds; 0 for clips
		/// the bank has not measured.</summary>
		public float PeakSeconds(AudioClip clip)
		{
			float seconds;
			return clip != null && _peaks.TryGetValue(clip, out seconds) ? seconds : 0f;
		}

		/// <summary>The <paramref name="nth"/> take of a category among those
		/// at most <paramref name="longest"/> seconds long (all of them when
		/// <paramref name="longest"/> is 0); an index past the last candidate
		/// gives the last take.</summary>
		static int Nth(Takes takes, int nth, float longest)
		{
			for (int i = 0; i < takes.Clips.Length; i++)
			{
				if (longest > 0f && takes.Seconds[i] > longest) continue;
				if (nth-- == 0) return i;
			}
			// Only reached when nth is past the candidates.
			return takes.Clips.Length - 1;
		}

		/// <summary>Drops every boosted copy and all warming state.</summary>
		public void Release()
		{
			for (int i = 0; i < _copies.Count; i++) if (_copies[i] != null) Object.Destroy(_copies[i]);
			// A copy still being written is not yet in _copies, so it is destroyed here
			// separately.
			for (int i = 0; i < _warming.Count; i++) if (_warming[i].Copy != null) Object.Destroy(_warming[i].Copy);
			_copies.Clear();
			_categories.Clear();
			_warming.Clear();
			// Dropping the shared buffer lets the next use allocate it again.
			_slice = null;
			_peaks.Clear();
		}

		/// <summary>A known category, or one started now and settled at once
		/// when its decodes are already in.</summary>
		Takes Get(string category, float loudness)
		{
			Takes takes;
			if (_categories.TryGetValue(category, out takes))
			{
				// Stage Waiting is checked after this, so an entry queued by Warm but never begun
				// is started here with the loudness it was given, not this call's.
				if (takes.Stage == Stage.Ready) return takes;
				// A category still warming moves to the front of the queue.
				if (takes.Stage != Stage.Waiting)
				{
					if (_warming.Count > 1 && _warming[0] != takes && _warming.Remove(takes))
						_warming.Insert(0, takes);
					return takes;
				}
				// A waiting entry is restarted at the front.
				_warming.Remove(takes);
			}
			else
			{
				takes = new Takes { Category = category, Loudness = loudness };
				_categories[category] = takes;
			}
			_warming.Insert(0, takes);
			Begin(takes);
			// Impatient check: if the decodes are already in, all measuring and copying run at
			// once in this frame so Pick can answer now; otherwise Pump finishes the work later.
			if (AllLoaded(takes, false))
			{
				StartMeasuring(takes);
				while (takes.Stage == Stage.Measuring || takes.Stage == Stage.Copying) Slice(takes);
				_warming.Remove(takes);
			}
			return takes;
		}

		/// <summary>Loads a category's takes and starts waiting for their decodes.</summary>
		static void Begin(Takes takes)
		{
			AudioClip[] clips = Resources.LoadAll<AudioClip>(Root + takes.Category);
			takes.Clips = clips;
			takes.Volume = new float[clips.Length];
			takes.Seconds = new float[clips.Length];
			for (int i = 0; i < clips.Length; i++)
			{
				takes.Volume[i] = 1f;
				// Lengths are kept by index so Pick can filter by duration after a take is
				// replaced by its copy.
				takes.Seconds[i] = clips[i] != null ? clips[i].length : 0f;
			}
			takes.AskedAt = Time.realtimeSinceStartup;
			takes.Stage = Stage.Loading;
		}

		/// <summary>Whether every decode has resolved, asking unloaded clips
		/// again when patient; a patient caller stops waiting after
		/// <see cref="LoadingPatienceSeconds"/>.</summary>
		static bool AllLoaded(Takes takes, bool patient)
		{
			bool done = true;
			foreach (var clip in takes.Clips)
			{
				if (clip == null) continue;
				var state = clip.loadState;
				// Only a patient caller asks for a load; the state read before that call is still
				// Unloaded, so done stays false this time.
				if (state == AudioDataLoadState.Unloaded && patient) clip.LoadAudioData();
				if (state == AudioDataLoadState.Unloaded || state == AudioDataLoadState.Loading) done = false;
			}
			// After the patience window a category proceeds even with unloaded clips; those fail
			// Readable and stay unboosted.
			return done || (patient && Time.realtimeSinceStartup - takes.AskedAt > LoadingPatienceSeconds);
		}

		/// <summary>Opens the loudness pass once the decodes are in: boost 1
		/// per take; with no loudness target the category is ready at once.</summary>
		static void StartMeasuring(Takes takes)
		{
			int count = takes.Clips.Length;
			takes.Boost = new float[count];
			for (int i = 0; i < count; i++) takes.Boost[i] = 1f;
			takes.Take = 0;
			takes.Done = 0;
			// Without a target or without clips no meter is made, and the category skips both
			// measuring and copying.
			bool meter = takes.Loudness > 0f && count > 0;
			takes.Meter = meter ? new LoudnessMeter() : null;
			takes.Stage = meter ? Stage.Measuring : Stage.Ready;
		}

		/// <summary>One slice of this frame's work for a warming category.</summary>
		void Slice(Takes takes)
		{
			if (takes.Stage == Stage.Measuring) MeasureSlice(takes);
			else if (takes.Stage == Stage.Copying) CopySlice(takes);
		}

		/// <summary>The time of a mono take's loudest sample, in seconds; 0
		/// for no samples.</summary>
		public static float LoudestAt(float[] mono, int frequency)
		{
			if (mono == null || frequency <= 0) return 0f;
			int at = 0;
			float peak = 0f;
			for (int i = 0; i < mono.Length; i++)
			{
				float v = Mathf.Abs(mono[i]);
				if (v > peak) { peak = v; at = i; }
			}
			// The first sample at the largest magnitude wins; a silent take gives 0.
			return (float)at / frequency;
		}

		/// <summary>Measures one slice of the current take; once every take
		/// is measured the category moves on to copying.</summary>
		void MeasureSlice(Takes takes)
		{
			while (takes.Take < takes.Clips.Length)
			{
				int index = takes.Take;
				AudioClip clip = takes.Clips[index];
				// A clip that cannot be read is left unboosted.
				if (!Readable(clip))
				{
					NextTake(takes);
					continue;
				}
				int channels = Mathf.Max(1, clip.channels);
				int samples = clip.samples;
				if (takes.Done == 0) takes.Meter.Begin(clip.frequency, samples);
				// One slice is at most SliceSamples interleaved values, so frames shrink with
				// channel count: 65536 / 2 = 32768 stereo frames.
				int frames = Mathf.Min(samples - takes.Done, Mathf.Max(1, SliceSamples / channels));
				var slice = Buffer();
				// A failed read moves on with the take's boost and volume still at 1.
				if (!clip.GetData(new System.Span<float>(slice, 0, frames * channels), takes.Done))
				{
					NextTake(takes);
					continue;
				}
				takes.Meter.Feed(slice, 0, frames, channels);
				takes.Done += frames;
				if (takes.Done >= samples)
				{
					// Level writes the boost used by the copy pass; volume takes the remainder of
					// the correction.
					takes.Volume[index] = Level(takes.Meter.Loudness, takes.Meter.Peak, takes.Loudness, out takes.Boost[index]);
					// Converts the meter's loudest frame index to seconds at the clip's rate.
					_peaks[clip] = clip.frequency > 0 ? (float)takes.Meter.PeakFrame / clip.frequency : 0f;
					NextTake(takes);
				}
				// Returns after one slice so each call costs at most one slice of work.
				return;
			}
			// Measured: copies are made only for takes with a boost above 1.
			takes.Meter = null;
			takes.Take = 0;
			takes.Done = 0;
			takes.Stage = Stage.Copying;
		}

		/// <summary>Whether a clip's samples can be read: decompressed on
		/// load, loaded and not empty.</summary>
		static bool Readable(AudioClip clip) { return clip != null && clip.loadType == AudioClipLoadType.DecompressOnLoad && clip.loadState == AudioDataLoadState.Loaded && clip.samples > 0; }

		float[] _slice;
		/// <summary>
		/// One buffer is shared by all categories and both passes; slices never overlap because
		/// each finishes before returning.
		/// </summary>
		float[] Buffer() { return _slice ?? (_slice = new float[SliceSamples]); }

		/// <summary>Boosts one slice of the current take into its copy,
		/// clamped to the sample range; a finished copy replaces the take.</summary>
		void CopySlice(Takes takes)
		{
			while (takes.Take < takes.Clips.Length)
			{
				int index = takes.Take;
				AudioClip clip = takes.Clips[index];
				float boost = takes.Boost[index];
				// Takes not boosted, or no longer readable, keep the original clip.
				if (boost <= 1f || !Readable(clip))
				{
					NextTake(takes);
					continue;
				}
				int channels = Mathf.Max(1, clip.channels);
				int samples = clip.samples;
				if (takes.Copy == null) takes.Copy = AudioClip.Create(clip.name, samples, channels, clip.frequency, false);
				int frames = Mathf.Min(samples - takes.Done, Mathf.Max(1, SliceSamples / channels));
				var slice = new System.Span<float>(Buffer(), 0, frames * channels);
				bool ok = clip.GetData(slice, takes.Done);
				if (ok)
				{
					// Clamping guards against overshoot; Level already caps the boost so the
					// measured peak stays at or under PeakCeiling.
					for (int i = 0; i < slice.Length; i++) slice[i] = Mathf.Clamp(slice[i] * boost, -1f, 1f);
					ok = takes.Copy.SetData(slice, takes.Done);
				}
				if (!ok)
				{
					// The copy could not be made: play the original, louder by volume instead.
					Object.Destroy(takes.Copy);
					takes.Copy = null;
					// The volume can only rise to 1, so the uncopied take ends up quieter than the
					// target when the boost was large.
					takes.Volume[index] = Mathf.Clamp01(takes.Volume[index] * boost);
					NextTake(takes);
					continue;
				}
				takes.Done += frames;
				if (takes.Done >= samples)
				{
					_copies.Add(takes.Copy);
					float peak;
					// The peak time carries over to the copy, since PeakSeconds is asked with
					// whichever clip Pick returned.
					if (_peaks.TryGetValue(clip, out peak)) _peaks[takes.Copy] = peak;
					// From here the bank holds the copy in place of the take; _copies keeps it for
					// Release to destroy.
					takes.Clips[index] = takes.Copy;
					takes.Copy = null;
					NextTake(takes);
				}
				return;
			}
			takes.Boost = null;
			takes.Stage = Stage.Ready;
		}

		static void NextTake(Takes takes) { takes.Take++; takes.Done = 0; }

		/// <summary>The volume and boost that bring a take's loudness to a
		/// target: the boost is capped so the peak stays under
		/// <see cref="PeakCeiling"/> and the volume covers the rest. A take
		/// with no target or no loudness plays untouched.</summary>
		public static float Level(float own, float peak, float loudness, out float boost)
		{
			boost = 1f;
			// Near-silent takes (loudness at or under 1e-5) are not leveled, avoiding a huge gain
			// on noise.
			if (loudness <= 0f || own <= 1e-5f) return 1f;
			float level = loudness / own;
			// Changes within 5% are left to volume alone, avoiding a copy for a small gain.
			if (level > 1.05f && peak > 1e-5f)
			{
				// Example: target 0.2, own 0.05 gives level 4; peak 0.5 caps the boost at 1.9,
				// leaving volume 4 / 1.9 ≈ 2.1, clamped to 1.
				float want = Mathf.Min(level, PeakCeiling / peak);
				if (want > 1.05f) { boost = want; level /= want; }
			}
			return Mathf.Clamp01(level);
		}

		/// <summary>Loudness of a mono take at a given sampling frequency.</summary>
		public static float Loudness(float[] mono, int frequency)
		{
			float peak;
			return Loudness(mono, 1, frequency, out peak);
		}

		/// <summary>Loudness of interleaved samples; the peak comes back with it.</summary>
		public static float Loudness(float[] samples, int channels, int frequency, out float peak)
		{
			channels = Mathf.Max(1, channels);
			// Trailing samples that do not fill a whole frame are ignored.
			int frames = samples != null ? samples.Length / channels : 0;
			peak = 0f;
			if (frames == 0) return 0f;
			var meter = new LoudnessMeter();
			meter.Begin(frequency, frames);
			meter.Feed(samples, 0, frames, channels);
			peak = meter.Peak;
			return meter.Loudness;
		}
	}
}
