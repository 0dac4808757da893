using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    /// <summary>Tells the shaders where the camera and the ball are, so that the ball can be marked where something stands in the way of it.</summary>
    [RequireComponent(typeof(Camera))]
    public sealed class BallInSight : MonoBehaviour
    {
        /// <summary>Past this far from the camera the ball is not sighted.</summary>
        public const float Reach=90f;

        /// <summary>
        /// Shared by every camera, so the values are set or cleared before each camera draws.
        /// </summary>
        static readonly int SightFrom=Shader.PropertyToID("_LannoRexSightFrom");
        static readonly int SightTo=Shader.PropertyToID("_LannoRexSightTo");

        Camera _camera;
        ShotController _controller;
        PhotoMode _photo;
        TargetView _target;

        /// <summary>Sets the shot whose ball is watched.</summary>
        public void Watch(ShotController controller){_controller=controller;}

        void Awake()
        {
            _camera=GetComponent<Camera>();
            _photo=GetComponent<PhotoMode>();
            _target=GetComponent<TargetView>();
        }

        void OnEnable(){RenderPipelineManager.beginCameraRendering+=BeforeCamera;}
        /// <summary>
        /// A zero w in SightFrom marks that there is no ball to mark; it is cleared so nothing is
        /// left marked when this stops.
        /// </summary>
        void OnDisable(){RenderPipelineManager.beginCameraRendering-=BeforeCamera;Shader.SetGlobalVector(SightFrom,Vector4.zero);}

        /// <summary>Tells the shader where the camera is and where the ball is, for the frame that is about to draw, and clears it for any other camera or when the ball is not in sight.</summary>
        void BeforeCamera(ScriptableRenderContext context,Camera camera)
        {
            // Any other camera clears it, so only this camera marks the ball.
            if(camera==_camera&&InSight(out var ball))
            {
                var from=_camera.transform.position;
                Shader.SetGlobalVector(SightFrom,new Vector4(from.x,from.y,from.z,1f));
                Shader.SetGlobalVector(SightTo,new Vector4(ball.x,ball.y,ball.z,0f));
            }
            else Shader.SetGlobalVector(SightFrom,Vector4.zero);
        }

        /// <summary>Where the ball is, and whether it is on the screen, within reach, and neither photo mode nor the target view is up.</summary>
        /// <param name="ball">Where the ball's centre is.</param>
        bool InSight(out Vector3 ball)
        {
            ball=default;
            // These are evaluated as (photo on) or (target up).
            if(_photo!=null&&_photo.IsOn||_target!=null&&_target.IsUp)return false;
            var replay=_controller!=null?_controller.Ball:null;
            if(replay==null||!replay.isActiveAndEnabled)return false;
            ball=replay.Center;
            var seen=_camera.WorldToViewportPoint(ball);
            // A margin of 5% past each side of the screen keeps the mark from popping as the ball
            // leaves it; z is distance along the view.
            return seen.z>0f&&seen.z<Reach&&seen.x>-.05f&&seen.x<1.05f&&seen.y>-.05f&&seen.y<1.05f;
        }
    }
}
