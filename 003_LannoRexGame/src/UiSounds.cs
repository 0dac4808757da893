using System;

namespace LannoRex.Game
{
    /// <summary>Every sound the menus make for themselves, as samples as well as names.</summary>
    public static class UiSounds
    {
        /// <summary>Raised when a cue is asked to be heard.</summary>
        public static event Action<UiCue> Requested;

        /// <summary>Hands a cue to whatever listens for one, and does nothing for no cue.</summary>
        public static void Play(UiCue cue){if(cue!=UiCue.None)Requested?.Invoke(cue);}

        /// <summary>The sound a banner is played with, from its title and tone.</summary>
        public static UiCue ForBanner(string title,bool highlight,string tone)
        {
            // An empty title plays no cue, whatever its tone.
            if(string.IsNullOrEmpty(title))return UiCue.None;
            if(tone=="ace")return UiCue.Great;
            if(tone=="under")return UiCue.Good;
            // The tone is checked before the title, so an "over" banner is silent even when its
            // title is a refusal.
            if(tone=="over")return UiCue.None;
            // Compares after trimming and ignoring case, so " no mulligan" still counts as a
            // refusal.
            foreach(var refusal in RefusalTitles)if(string.Equals(title.Trim(),refusal,StringComparison.OrdinalIgnoreCase))return UiCue.Refused;
            return UiCue.Notice;
        }

        /// <summary>The samples of one of the cues, or nothing for a cue that has none.</summary>
        public static float[] Samples(UiCue cue)
        {
            // Every call makes the samples afresh; callers that play a cue often may want to keep
            // them.
            switch(cue)
            {
                case UiCue.Move:return ProceduralSounds.UiTick();
                case UiCue.Open:return ProceduralSounds.UiSwell(true,.20f,1200f);
                case UiCue.Close:return ProceduralSounds.UiSwell(false,.18f,1000f);
                case UiCue.Back:return ProceduralSounds.UiBack();
                case UiCue.Notice:return ProceduralSounds.UiNotice();
                case UiCue.Refused:return ProceduralSounds.UiRefused();
                case UiCue.Good:return ProceduralSounds.UiGood();
                case UiCue.Great:return ProceduralSounds.UiGreat();
                case UiCue.CurtainClose:return ProceduralSounds.UiSwell(false,.26f,600f);
                case UiCue.CurtainOpen:return ProceduralSounds.UiSwell(true,.50f,800f);
            }
            // UiCue.None and any cue not listed have no samples, and a level of zero below.
            return null;
        }

        /// <summary>The level of one of the cues, low enough that none of them is vexing to the player that hears them three hundred times.</summary>
        public static float Level(UiCue cue)
        {
            switch(cue)
            {
                case UiCue.Move:return .40f;
                case UiCue.Open:return .60f;
                case UiCue.Close:return .50f;
                case UiCue.Back:return .60f;
                case UiCue.Notice:return .50f;
                case UiCue.Refused:return .80f;
                case UiCue.Good:return .90f;
                case UiCue.Great:return 1f;
                case UiCue.CurtainClose:return .70f;
                case UiCue.CurtainOpen:return .60f;
            }
            return 0f;
        }

        /// <summary>The cue that is heard when two of them answer the same press.</summary>
        public static UiCue Stronger(UiCue a,UiCue b){return Rank(b)>Rank(a)?b:a;}

        /// <summary>How strong each cue is, the greater the stronger.</summary>
        static int Rank(UiCue cue)
        {
            switch(cue)
            {
                // Curtains outrank everything, so a screen change is never drowned by a cue
                // pressed in the same frame.
                case UiCue.CurtainClose:case UiCue.CurtainOpen:return 9;
                case UiCue.Great:return 8;
                case UiCue.Good:return 7;
                case UiCue.Refused:return 6;
                case UiCue.Open:case UiCue.Close:return 5;
                case UiCue.Back:return 4;
                case UiCue.Notice:return 3;
                case UiCue.Move:return 2;
            }
            return 0;
        }

        /// <summary>Whether the move that a press made is one that ought to be heard: only in the frame of the move or the one after, and not sooner than the gap after the last.</summary>
        public static bool MoveHeard(int frame,int navigatedFrame,float now,float lastMoveAt,float gap)
        {
            // A frame before the move, or more than one after it, is not heard; with a gap of
            // 0.08, moves at 1.00 and 1.05 seconds give only the first.
            return frame-navigatedFrame<=1&&frame>=navigatedFrame&&now-lastMoveAt>=gap;
        }

        /// <summary>The titles of the banners that mean that somebody turned away, and not that somebody did something.</summary>
        static readonly string[] RefusalTitles={"Putt ignored","No mulligan","Not your turn"};
    }
}
