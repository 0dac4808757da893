using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game
{
    // The clubhouse's flag. The pole does not swing and nothing rotates whole - what turns is the
    // CLOTH, and what faces it is the world's own wind, the same global vector the grass reads.
    // The first reading snaps the cloth square across the wind; after that it turns at a capped
    // rate, and its droop eases toward the wind's strength.

    public sealed class ClubhouseFlag : MonoBehaviour
    {
        // Degrees per second the cloth turns toward the wind.
        const float TurnRate = 30f;
        // Below this wind vector length the heading is noise and the cloth keeps its bearing.
        const float Calm = 0.3f;
        // How fast, per second, the droop follows the wind's strength.
        const float HangRate = 0.4f;
        // The smallest droop change worth rebuilding the mesh for.
        const float Redrawn = 0.004f;
        bool _flown;
        MeshFilter _filter;

        void OnEnable()
        {
            _flown = false;
            _hang = -1f;
            _laid = -1f;
            // Clearing _flown and the droop state makes the first Turn after enabling snap
            // instantly rather than easing from a stale pose.
            Turn();
        }
        void Update() => Turn();

        void Turn()
        {
            // The wind the shaders read: xy the direction, w the strength.
            if (s_wind < 0) s_wind = Shader.PropertyToID("_LannoRexWind");
            var wind = Shader.GetGlobalVector(s_wind);
            // The cloth's own reading of the strength.
            Hang(WindController.FlagWind(wind.w));

            // Too calm to read a heading: keep the current one.
            var toWind = new Vector3(wind.x, 0f, wind.y);
            if (toWind.sqrMagnitude < Calm * Calm) return;

            // Square across the wind: snap the first time, then turn at TurnRate.
            var want = Quaternion.LookRotation(Vector3.Cross(toWind, Vector3.up), Vector3.up);
            transform.rotation = _flown
                ? Quaternion.RotateTowards(transform.rotation, want, TurnRate * Time.deltaTime)
                : want;
            _flown = true;
        }

        // ==============================================================================================
        // WHAT THE CLOTH HOLDS
        // ==============================================================================================

        // The droop eases toward the wind, and the mesh is rebuilt only when it has moved visibly.
        float _hang = -1f, _laid = -1f;
        readonly List<Vector3> _corners = new List<Vector3>(128);

        void Hang(float wind)
        {
            // One step toward the wind per frame, capped at HangRate: the droop only ever chases
            // its own eased target, so a jerk SWELLS instead of step-changing it.
            _hang = _hang < 0f ? wind : Mathf.MoveTowards(_hang, wind, HangRate * Time.deltaTime);
            // Redraw only past Redrawn; and once the droop has settled on the wind, once more at
            // the exact pose.
            if (_laid >= 0f && Mathf.Abs(_hang - _laid) < Redrawn
                && (_hang != wind || _laid == wind)) return;

            if (_filter == null) _filter = GetComponent<MeshFilter>();
            var mesh = _filter != null ? _filter.sharedMesh : null;
            if (mesh == null) return;
            // Skip when the cloth's vertex count no longer matches the mesh.
            SurveyBuildings.FlagCloth(_hang, _corners);
            // The cloth vertices from SurveyBuildings must line up with the mesh's existing vertex
            // count, or SetVertices would not match the triangles.
            if (_corners.Count != mesh.vertexCount) return;

            // Normals, tangents and bounds follow the new positions.
            mesh.SetVertices(_corners);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            _laid = _hang;
        }

        static int s_wind = -1;
    }
}
