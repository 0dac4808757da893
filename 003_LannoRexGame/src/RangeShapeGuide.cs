/*
 * Draws a shot-shaping guide from the tee toward a range target: a white centre line and two
 * orange landing edges fanning out at the given angle on either side. Each line has 101 points,
 * placed by SetLine and held 0.12 m above the ground. The root starts active, and Show toggles it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game
{
    public sealed class RangeShapeGuide
    {
        private readonly DrivingRange _range; private readonly GameObject _root; private readonly LineRenderer[] _lines = new LineRenderer[3];
        private readonly List<Object> _owned = new List<Object>();
        public RangeShapeGuide(DrivingRange range)
        {
            _range = range; _root = new GameObject("Shot Shaper target line"); _root.transform.SetParent(range.transform, false);
            for (int i=0;i<3;i++){GameObject child=new GameObject(i==0?"Center":"Landing edge"); child.transform.SetParent(_root.transform,false); LineRenderer line=child.AddComponent<LineRenderer>();
                line.sharedMaterial=RangeGameProps.Lit("Shape line",i==0?Color.white:new Color(.95f,.7f,.25f),0f,_owned);line.useWorldSpace=true;line.widthMultiplier=i==0?.16f:.09f;line.positionCount=101;line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;line.receiveShadows=false;_lines[i]=line;}
        }
        public void SetLine(int target,float degrees)
        {
            Vector3 tee,forward,right;RangeGameProps.LineToTarget(_range,target,out tee,out forward,out right);
            for(int i=0;i<3;i++){float slope=i==0?0f:Mathf.Tan(degrees*Mathf.Deg2Rad)*(i==1?-1:1);
                // Points are 3.5 m apart starting 2 m out, so the last one, p = 100, sits at 352
                // m.
                for(int p=0;p<=100;p++){float distance=2f+p*3.5f;Vector3 at=tee+forward*distance+right*(distance*slope);at.y=RangeGameProps.GroundHeight(_range,at.x,at.z)+.12f;_lines[i].SetPosition(p,at);}}
        }
        /// <summary>
        /// Dispose destroys the root along with its line objects, then the line materials.
        /// </summary>
        public void Show(bool visible){if(_root!=null)_root.SetActive(visible);} public void Dispose(){if(_root!=null)Object.Destroy(_root);foreach(Object owned in _owned)if(owned!=null)Object.Destroy(owned);_owned.Clear();}
    }
}
