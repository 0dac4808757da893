using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>One place the water is heard at, and how loud it is on its own.</summary>
    public readonly struct WaterSoundPlace
    {
        /// <param name="at">The place, across the course.</param>
        /// <param name="level">The level of the water there, or NaN where the stream has none.</param>
        /// <param name="loudness">How loud the water is on its own, a scale of about 1.</param>
        public WaterSoundPlace(Vector2 at,float level,float loudness){At=at;Level=level;Loudness=loudness;}

        /// <summary>The place, across the course.</summary>
        public Vector2 At{get;}

        /// <summary>The level of the water there, or NaN where the stream has none.</summary>
        public float Level{get;}

        /// <summary>How loud the water is on its own, a scale of about 1.</summary>
        public float Loudness{get;}
    }

    /// <summary>The places along the streams that their sound is heard from.</summary>
    public static class WaterSoundPlaces
    {
        /// <summary>Most places there are on one course.</summary>
        public const int MostPlaces=4;

        /// <summary>How near two of the places may be: a place closer than this to one already taken is passed over.</summary>
        public const float Apart=45f;

        /// <summary>How far off the line of play a place may be and still be heard.</summary>
        public const float Reach=120f;

        /// <summary>How far apart, along a ribbon, the places that are weighed are laid.</summary>
        public const float Step=8f;

        /// <summary>How much nearer a stretch that falls counts than one that is flat.</summary>
        const float FallWeight=10f;

        /// <summary>The steepest fall that still adds weight; any steeper counts as this.</summary>
        const float SteepestFall=.2f;

        /// <summary>The places the streams are heard at, with how loud they are there: nearest the line of play first, a falling stretch counting as nearer, no two closer than apart, and no more than most.</summary>
        /// <param name="streams">The ribbons the streams are drawn as.</param>
        /// <param name="lineOfPlay">The line the course is played along, and what reach is measured from.</param>
        /// <param name="most">The most places there are on one course.</param>
        /// <param name="apart">How near two of the places may be.</param>
        /// <param name="reach">How far off the line of play a place may be.</param>
        public static List<WaterSoundPlace> AlongStreams(IReadOnlyList<WaterRibbon> streams,IReadOnlyList<Vector2> lineOfPlay,int most=MostPlaces,float apart=Apart,float reach=Reach)
        {
            var placed=new List<WaterSoundPlace>();
            // Zero places for no streams or no room; a null or empty line of play measures every
            // point as 0 off it.
            if(streams==null||most<=0)return placed;
            var candidates=new List<(float score,int made,WaterSoundPlace At)>();
            foreach(var stream in streams)
            {
                var line=stream!=null?stream.Line:null;
                if(line==null||line.Length==0)continue;
                // Levels are used only when there is one per point; otherwise fall is 0 and the
                // level NaN.
                bool leveled=stream.Levels!=null&&stream.Levels.Length==line.Length;
                for(int i=0;i<line.Length;i++)
                {
                    bool last=i==line.Length-1;
                    // The last point is measured over the segment before it, so it still has a
                    // fall and loudness.
                    int from=last?Mathf.Max(0,i-1):i;
                    int to=Mathf.Min(from+1,line.Length-1);
                    float along=Vector2.Distance(line[from],line[to]);
                    // The run is at least 0.5 so a short segment does not give a huge slope.
                    float fall=leveled&&along>.01f?Mathf.Abs(stream.Levels[to]-stream.Levels[from])/Mathf.Max(along,.5f):0f;
                    float loudness=Loudness(stream.Width,fall);
                    // Fall is capped at 0.2, so a weight runs from 1 to 3: a steep place 90 metres
                    // off scores 30, like a flat one 30 off.
                    float weight=1f+FallWeight*Mathf.Min(fall,SteepestFall);
                    // About one candidate each 8 metres; the last point adds only itself, at its
                    // own place.
                    int steps=last?1:Mathf.Max(1,Mathf.CeilToInt(along/Step));
                    for(int j=0;j<steps;j++)
                    {
                        float along2=last?1f:j/(float)steps;
                        var at=Vector2.Lerp(line[from],line[to],along2);
                        float distance=DistanceToLine(at,lineOfPlay);
                        if(distance>reach)continue;
                        float level=leveled?Mathf.Lerp(stream.Levels[from],stream.Levels[to],along2):float.NaN;
                        // The order made breaks ties in the sort, so equal scores keep the order
                        // they were found in.
                        candidates.Add((distance/weight,candidates.Count,new WaterSoundPlace(at,level,loudness)));
                    }
                }
            }
            // Nearest, by weighted distance, first, and greedily taken: a place is dropped if
            // within apart of one already taken.
            candidates.Sort((a,b)=>a.score!=b.score?a.score.CompareTo(b.score):a.made.CompareTo(b.made));
            foreach(var (_,_,place) in candidates)
            {
                bool alone=true;
                foreach(var has in placed)if(Vector2.Distance(has.At,place.At)<apart){alone=false;break;}
                if(!alone)continue;
                placed.Add(place);
                if(placed.Count>=most)break;
            }
            return placed;
        }

        /// <summary>How loud a place is on its own, given how wide the stream is there and how steep it falls.</summary>
        /// <param name="width">The width of the stream there.</param>
        /// <param name="fall">The slope of the level there, as a rise over a run.</param>
        public static float Loudness(float width,float fall)
        {
            // With width 5 and fall 0.05: 0.8+0.3+0.2 = 1.3, the ceiling; a flat, narrow place is
            // 0.8.
            return Mathf.Clamp(.8f+.06f*Mathf.Max(0f,width)+4f*Mathf.Max(0f,fall),.8f,1.3f);
        }

        /// <summary>How far a point is off the course, where the course is a line played along.</summary>
        public static float DistanceToLine(Vector2 point,IReadOnlyList<Vector2> line)
        {
            if(line==null||line.Count==0)return 0f;
            if(line.Count==1)return Vector2.Distance(point,line[0]);
            float nearest=float.MaxValue;
            for(int i=0;i<line.Count-1;i++)
            {
                var from=line[i];
                var along=line[i+1]-from;
                // A segment shorter than 0.001 is measured from its start alone, to avoid dividing
                // by zero.
                float t=along.sqrMagnitude>1e-6f?Mathf.Clamp01(Vector2.Dot(point-from,along)/along.sqrMagnitude):0f;
                nearest=Mathf.Min(nearest,Vector2.Distance(point,from+along*t));
            }
            return nearest;
        }

        /// <summary>How much of a sound there is at a distance: full inside full, falling as the inverse distance past it, and eased to none over the last two fifths up to gone.</summary>
        public static float Falloff(float distance,float full,float gone)
        {
            // Written negated so a NaN distance gives 0 as well.
            if(!(distance<gone))return 0f;
            float inside=distance<=full?1f:full/distance;
            // The ease starts at 60% of gone: with full 5 and gone 70, 42 metres gives 5/42 =
            // 0.119, and 56 metres gives 0.089 times 0.5 = 0.045.
            float t=Mathf.Clamp01((distance-.6f*gone)/(.4f*gone));
            return inside*(1f-t*t*(3f-2f*t));
        }
    }
}
