using System;

namespace LannoRex.Game
{
    /// <summary>How the broadcast view decides how long its lens is, where it focuses, and how soft what lies past the fairway is.</summary>
    public static class BroadcastLens
    {
        /// <summary>How much of the fairway is kept to either side of the band measured: ten per cent either side.</summary>
        public const float EdgeBlur=.1f;

        /// <summary>The f-number the broadcast's lens is opened to.</summary>
        public const float Aperture=1f;

        /// <summary>The shortest the lens is ever made, in millimetres.</summary>
        public const float ShortestLens=1f;

        /// <summary>The longest the lens is ever made, in millimetres.</summary>
        public const float LongestLens=300f;

        /// <summary>The nearest the focus is ever put from the lens, in metres.</summary>
        public const float NearestFocus=.1f;

        /// <summary>How steeply the far blur ramps in.</summary>
        public const float GaussianRamp=3f;

        /// <summary>How strongly the far blur's end is pushed off as the strength falls, as an exponent: 14, about a million times the throw.</summary>
        public const float GaussianFade=14f;

        /// <summary>The furthest the far blur's end is ever put.</summary>
        public const float FarthestBlur=1e9f;

        /// <summary>The time the lens takes to follow when it widens, in seconds.</summary>
        public const float WidenSeconds=.12f;

        /// <summary>The time the lens takes to follow when it narrows, in seconds.</summary>
        public const float NarrowSeconds=.5f;

        /// <summary>How fast the lens may narrow at most, in its log a second.</summary>
        public const float NarrowestRate=.9f;

        /// <summary>The near and the far end of the strip that is in focus, from the range measured, padded.</summary>
        /// <param name="nearest">The nearest of the range, in metres.</param>
        /// <param name="furthest">The furthest of it, in metres.</param>
        /// <param name="nearMargin">The fraction below the nearest distance still counted near.</param>
        /// <param name="farMargin">The fraction above the furthest distance still counted.</param>
        /// <param name="near">Where the strip begins.</param>
        /// <param name="far">Where it ends.</param>
        public static void Zone(float nearest,float furthest,float nearMargin,float farMargin,out float near,out float far)
        {
            // The ends may come in either order; both are kept at least 0.1 metres.
            float low=Math.Max(NearestFocus,Math.Min(nearest,furthest));
            float high=Math.Max(low,Math.Max(nearest,furthest));
            near=Math.Max(NearestFocus,low*(1f-nearMargin));
            // Far is kept at least a centimetre past near so the strip is never empty.
            far=Math.Max(near+.01f,high*(1f+farMargin));
        }

        /// <summary>The focus distance and the largest circle of confusion, from the near and the far end of the fairway and how wide the blur is allowed to be.</summary>
        /// <param name="near">The nearest of the fairway to still be in focus, in metres.</param>
        /// <param name="far">The furthest of it, in metres.</param>
        /// <param name="shallowest">The widest the blur is ever allowed to grow.</param>
        /// <param name="focusDistance">Where the lens is focused.</param>
        /// <param name="maxCoC">How wide the blur is allowed to be.</param>
        public static void Bokeh(float near,float far,float shallowest,out float focusDistance,out float maxCoC)
        {
            near=Math.Max(NearestFocus,near);far=Math.Max(near,far);
            // The harmonic mean of near and far: for 10 and 30 that is 15, nearer than the middle,
            // as with depth of field.
            focusDistance=Math.Max(NearestFocus,2f*near*far/(near+far));
            float separation=(far-near)/(far+near);
            float bounded=Math.Max(0f,shallowest);
            // Wide strips allow less blur: for 10 and 30 the separation is 0.5 and the blur at
            // most 0.2.
            maxCoC=separation>1e-4f?Math.Min(0.1f/separation,bounded):bounded;
        }

        /// <summary>The largest circle of confusion a lens gives, from its focal length, aperture and focus.</summary>
        /// <param name="focalLength">The focal length, in millimetres.</param>
        /// <param name="aperture">The f-number.</param>
        /// <param name="focusDistance">Where the lens is focused, in metres.</param>
        public static float MaxCoC(float focalLength,float aperture,float focusDistance)
        {
            float metres=focalLength/1000f;
            // Divides by zero when the focus is at the focal length in metres.
            return focalLength/aperture*metres/(focusDistance-metres);
        }

        /// <summary>The focal length that gives this circle of confusion at this focus, solved from the formula and kept between the shortest and longest lens.</summary>
        /// <param name="maxCoC">The circle of confusion wanted.</param>
        /// <param name="focusDistance">Where the lens is focused.</param>
        /// <param name="aperture">The f-number.</param>
        public static float FocalLength(float maxCoC,float focusDistance,float aperture)
        {
            double c=Math.Max(0.0,maxCoC),n=Math.Max(1.0,aperture),s=Math.Max(NearestFocus,focusDistance);
            // Solves for the focal length the quadratic that MaxCoC gives; the larger root is
            // taken, and it is kept within 1 to 300 mm.
            return (float)Math.Clamp(0.5*(-c*n+Math.Sqrt(c*c*n*n+4000.0*c*n*s)),ShortestLens,LongestLens);
        }

        /// <summary>How far from being in focus something at this distance is, between -1 and 1: negative in front of the focus and positive past it.</summary>
        public static float CircleOfConfusion(float depth,float focusDistance,float maxCoC)
        {
            // Zero at the focus, near maxCoC far off, and strongly negative close up, then clamped
            // to -1 to 1.
            float wholes=(1f-focusDistance/Math.Max(1e-4f,depth))*maxCoC;
            return Math.Max(-1f,Math.Min(1f,wholes));
        }

        /// <summary>Where the far blur begins and ends, from where it begins and how strong it is; a strength of none puts the end furthest off.</summary>
        /// <param name="far">Where the far blur begins, in metres.</param>
        /// <param name="strength">How strong the blur is, from 0 to 1.</param>
        /// <param name="start">Where the blur begins.</param>
        /// <param name="end">Where the blur is full.</param>
        public static void Gaussian(float far,float strength,out float start,out float end)
        {
            start=Math.Max(0f,far);
            float throws=start*2f;
            float unused=1f-Math.Max(0f,Math.Min(1f,strength));
            // A strength of 1 gives end at three times start; a strength of 0 multiplies by e to
            // the 14, about 1.2 million, then capped at 1e9.
            end=(float)Math.Min(FarthestBlur,start+throws*Math.Exp(GaussianFade*unused));
        }

        /// <summary>How blurred the picture is at a distance: 0 at the strip's start and 1 at its end.</summary>
        public static float FarBlur(float depth,float start,float end)
        {
            // The width is kept at least 0.0001 so start equal to end does not divide by zero.
            float rise=(depth-start)/Math.Max(1e-4f,end-start);
            return Math.Max(0f,Math.Min(1f,rise));
        }

        /// <summary>The weight the far blur is blended with: the square root of two pi times the far blur, at most 1.</summary>
        public static float FarBlend(float depth,float start,float end)
        {
            // Reaches 1 once the far blur passes 1/(2π), about 0.16.
            return Math.Min(1f,(float)Math.Sqrt(2*Math.PI*FarBlur(depth,start,end)));
        }

        /// <summary>How an amount is eased into its stop rather than reaching it at a place, which is the way a lens's ring is turned rather than a number being put into it.</summary>
        public static float Eased(float amount)
        {
            float t=Math.Max(0f,Math.Min(1f,amount));
            return t*t*(3f-2f*t);
        }

        /// <summary>Follows the lens towards the one wanted, given how much time has passed, faster when it widens than when it narrows.</summary>
        /// <remarks>The lens is followed in its log, so that a change by a factor takes the same time whatever the lens is; a narrowing lens also moves no faster than NarrowestRate.</remarks>
        /// <param name="current">The lens as it was.</param>
        /// <param name="wanted">The lens wanted now.</param>
        /// <param name="widens">Whether the lens widens.</param>
        /// <param name="deltaTime">How much time has passed since the lens was last at what it was.</param>
        public static float Follow(float current,float wanted,bool widens,float deltaTime)
        {
            // No log can be taken of zero or a negative, so the wanted lens is taken as it is.
            if(current<=0f||wanted<=0f||float.IsNaN(current))return wanted;
            if(deltaTime<=0)return current;
            double logCurrent=Math.Log(current),logWanted=Math.Log(wanted);
            // Exponential following in the log: after one time constant, 63% of the way.
            double mixed=logWanted+(logCurrent-logWanted)*Math.Exp(-deltaTime/(widens?WidenSeconds:NarrowSeconds));
            if(!widens)
            {
                double widest=NarrowestRate*deltaTime;
                // The narrowing is also capped at 0.9 of a log a second, so in 0.1 seconds the
                // lens changes by no more than a factor of about 1.09.
                mixed=Math.Max(logCurrent-widest,Math.Min(logCurrent+widest,mixed));
            }
            return (float)Math.Exp(mixed);
        }
    }
}
