/*
 * Builds the shared pieces for the range game props: lit materials, procedural cylinder, upright
 * torus and pennant meshes, child renderer objects, ground heights, and the tee-to-target line
 * with its flat forward and right axes. Every material and mesh made here is added to the caller's
 * owned list, so the caller must destroy them when done. Part only references them through the
 * shared mesh and material slots.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game
{
    internal static class RangeGameProps
    {
        public static Material Lit(string name, Color color, float smoothness, List<Object> owned)
        {
            // Falls back to the built-in Standard shader when URP Lit is not found. Both colour
            // properties are set so the colour shows under whichever shader was picked.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            Material material = new Material(shader != null ? shader : Shader.Find("Standard")) { name = name, enableInstancing = true };
            material.SetColor("_BaseColor", color); material.SetColor("_Color", color); material.SetFloat("_Metallic", 0f); material.SetFloat("_Smoothness", smoothness); owned.Add(material); return material;
        }
        public static Mesh Cylinder(string name, float radius, float height, int sides, List<Object> owned)
        {
            List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> triangles = new List<int>();
            // The side loop runs from i = 0 to sides inclusive, so the seam column is duplicated
            // and u goes from 0 to 1; with 20 sides that is 42 side vertices. Triangles start at
            // the second column, and each quad joins a column to the previous one.
            for (int i = 0; i <= sides; i++)
            {
                float angle = i * Mathf.PI * 2f / sides;
                Vector3 radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                vertices.Add(radial * radius); vertices.Add(radial * radius + Vector3.up * height);
                normals.Add(radial); normals.Add(radial);
                uv.Add(new Vector2(i / (float)sides, 0f)); uv.Add(new Vector2(i / (float)sides, 1f));
                if (i == 0) continue;
                int j = (i - 1) * 2;
                triangles.AddRange(new[] { j, j + 1, j + 2, j + 1, j + 3, j + 2 });
            }
            // The top cap has its own centre vertex and its own rim vertices with upward normals,
            // instead of reusing side vertices whose normals point outward. There is no bottom
            // cap. With 20 sides the mesh ends at 83 vertices.
            int top = vertices.Count; vertices.Add(Vector3.up * height); normals.Add(Vector3.up); uv.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i < sides; i++)
            {
                float a = i * Mathf.PI * 2f / sides, b = (i + 1) * Mathf.PI * 2f / sides;
                int at = vertices.Count;
                vertices.Add(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius + Vector3.up * height);
                vertices.Add(new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b)) * radius + Vector3.up * height);
                normals.Add(Vector3.up); normals.Add(Vector3.up);
                uv.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a)));
                uv.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(b), 0.5f + 0.5f * Mathf.Sin(b)));
                triangles.AddRange(new[] { top, at + 1, at });
            }
            Mesh mesh = new Mesh { name = name }; mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds(); owned.Add(mesh); return mesh;
        }
        public static Mesh StandingTorus(string name, float core, float tube, int around, int section, List<Object> owned)
        {
            // Builds a grid of (around + 1) by (section + 1) vertices, with duplicated seams as in
            // Cylinder. The ring lies in the XY plane, so it stands upright and is seen along z.
            int width = section + 1; var vertices = new Vector3[(around + 1) * width]; var normals=new Vector3[vertices.Length]; var uv=new Vector2[vertices.Length]; var triangles=new int[around*section*6];
            for (int r=0;r<=around;r++) { float az=r*Mathf.PI*2f/around; Vector3 radial=new Vector3(Mathf.Cos(az),Mathf.Sin(az),0f); Vector3 centre=radial*core;
                // u runs from 0 to 8 around the ring, so a texture repeats eight times. Each cell
                // past the first row and column writes six indices at t, the cell's slot in the
                // flat triangle array.
                for(int s=0;s<=section;s++){ float a=s*Mathf.PI*2f/section; Vector3 normal=radial*Mathf.Cos(a)+Vector3.forward*Mathf.Sin(a); int i=r*width+s; vertices[i]=centre+normal*tube; normals[i]=normal; uv[i]=new Vector2(r*8f/around,s/(float)section); if(r==0||s==0)continue; int t=((r-1)*section+s-1)*6, p=(r-1)*width+s-1; triangles[t]=p;triangles[t+1]=p+width;triangles[t+2]=p+1;triangles[t+3]=p+1;triangles[t+4]=p+width;triangles[t+5]=p+width+1; }}
            Mesh mesh=new Mesh{name=name,vertices=vertices,normals=normals,uv=uv,triangles=triangles}; mesh.RecalculateBounds(); owned.Add(mesh); return mesh; }
        public static Mesh Pennant(string name,float foot,float top,float fly,List<Object> owned)
        { Mesh mesh=new Mesh{name=name,vertices=new[]{new Vector3(0,foot,0),new Vector3(0,top,0),new Vector3(fly,(foot+top)*0.5f,0)},normals=new[]{Vector3.back,Vector3.back,Vector3.back},uv=new[]{Vector2.zero,Vector2.up,new Vector2(1,.5f)},triangles=new[]{0,1,2,2,1,0}}; mesh.RecalculateBounds();owned.Add(mesh);return mesh;}
        public static Transform Part(Transform parent,string name,Mesh mesh,Material material)
        { GameObject go=new GameObject(name); go.transform.SetParent(parent,false); go.AddComponent<MeshFilter>().sharedMesh=mesh; MeshRenderer r=go.AddComponent<MeshRenderer>();r.sharedMaterial=material;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;r.receiveShadows=true;return go.transform; }
        public static float GroundHeight(DrivingRange range,float x,float z) { return (float)range.Ground.Sample(x,z).Height; }
        /// <summary>
        /// The target index is clamped into the green list. When the target is straight above the
        /// tee, the flattened direction is near zero, so the tee's own facing, or else world
        /// forward, is used instead. Right is forward turned a quarter turn: forward (0,0,1) gives
        /// right (1,0,0).
        /// </summary>
        public static void LineToTarget(DrivingRange range,int target,out Vector3 tee,out Vector3 forward,out Vector3 right)
        { tee=range.Tee!=null?range.Tee.position:range.transform.position; Vector3 center=range.TargetGreens[Mathf.Clamp(target,0,range.TargetGreens.Count-1)].center; forward=center-tee;forward.y=0;forward=forward.sqrMagnitude>1e-6f?forward.normalized:range.Tee!=null?Vector3.ProjectOnPlane(range.Tee.forward,Vector3.up).normalized:Vector3.forward; right=new Vector3(forward.z,0,-forward.x); }
    }
}
