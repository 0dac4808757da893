/*
 * Creates and owns the materials and the rounded block mesh used to draw block-blast castle
 * pieces. The constructor builds a set of flat-coloured materials on the LannoRex/BlastBlock
 * shader and textures the wood from resources when a texture is found. It also builds one
 * chamfered cube mesh and adds every created asset to the caller's owned list. ApplyTheme later
 * recolours the wood, grain, stone and dust materials. BuildPiece assembles a piece from boxes,
 * spheres and text under a scaled geometry node chosen by material kind. Character bodies and
 * scenery are handed to BlastCharacterArt and BlastIslandArt, which share this object and the
 * owned list.
 */
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoRex.Game {
 public sealed class BlastCastleArt {
  readonly List<Object> _owned; public readonly Material Wood, Grain, Stone, Glass, GlassEdge, Red, Iron, Teal,
   Cream, Gold, Smoke; readonly Material _woodAcross, _stoneInset; readonly Mesh _rounded;
  readonly BlastCharacterArt _characters; readonly Color _originalWood;
  public Material CharacterMaterial(BlastCharacterTier tier) { return _characters.Body(tier); }
  public BlastCastleArt(List<Object> owned) { _owned = owned;
   // Procedural grain runs along Y for upright planks.
   Wood = Mat("honey timber", new Color(.83f, .56f, .27f)); Wood.SetFloat("_Grain", 1); Wood.SetVector("_Axis", Vector3.up);
   var paintedPlank = Resources.Load<Texture2D>("LannoRex/BlockBlast/Wood/T_CWT_82");
   // When the painted texture loads, procedural grain is turned off. A base colour above 1
   // brightens the texture, and the scale and offset map a narrow strip of it onto each face.
   if (paintedPlank != null) { Wood.name = "Blast NHC painted timber"; Wood.SetTexture("_BaseMap", paintedPlank);
    Wood.SetFloat("_TextureWeight", 1); Wood.SetFloat("_AuthoredTexture", 1); Wood.SetFloat("_Grain", 0);
    Wood.SetColor("_BaseColor", new Color(1.35f, 1.3f, 1.2f)); Wood.SetTextureScale("_BaseMap", new Vector2(.13f, .96f));
    Wood.SetTextureOffset("_BaseMap", new Vector2(.36f, .02f));
   } else { var authoredWood = BlastKingdomArt.Material("WoodMaterial");
    if (authoredWood != null && authoredWood.HasProperty("_ColorMap")) {
     Wood.SetTexture("_BaseMap", authoredWood.GetTexture("_ColorMap")); Wood.SetFloat("_TextureWeight", .7f); }
   }
   // Copied after the wood setup so it inherits the texture. It is added to _owned by hand because
   // it is not made through Mat.
   _woodAcross = new Material(Wood); _woodAcross.SetVector("_Axis", Vector3.right); _owned.Add(_woodAcross);
   // Read after the possible (1.35,1.3,1.2) override, so themes multiply from whichever base was
   // chosen.
   _originalWood = Wood.GetColor("_BaseColor");
   Grain = Mat("timber edge", new Color(.56f, .32f, .13f)); Stone = Mat("chalk stone", new Color(.59f, .64f, .63f));
   _stoneInset = Mat("stone face", new Color(.66f, .7f, .69f)); Glass = Mat("ice blue glass", new Color(.27f, .77f, .89f));
   GlassEdge = Mat("glass highlight", new Color(.77f, .96f, 1)); Red = Mat("coral explosive crate", new Color(.86f, .23f, .13f));
   Iron = Mat("ink", new Color(.09f, .15f, .20f)); Teal = Mat("lagoon critter", new Color(.09f, .72f, .55f));
   Cream = Mat("ivory", new Color(1, .96f, .81f)); Gold = Mat("sunburst", new Color(1, .69f, .12f));
   Smoke = Mat("sand dust", new Color(.89f, .72f, .45f)); _rounded = BevelBox(); _owned.Add(_rounded);
   _characters = new BlastCharacterArt(this, owned);
  }
  /// <summary>
  /// Every material made here is added to _owned so the owner can destroy it.
  /// </summary>
  Material Mat(string name, Color color) { var m = new Material(Shader.Find("LannoRex/BlastBlock")){ name = "Blast " + name };
   m.SetColor("_BaseColor", color); _owned.Add(m); return m; }
  public void ApplyTheme(BlastIslandTheme theme) {
   // Both wood variants get the same tint. Grain is the timber colour at 48%, and the stone inset
   // is stone blended 16% toward white.
   Wood.SetColor("_BaseColor", _originalWood * theme.Timber);
   _woodAcross.SetColor("_BaseColor", _originalWood * theme.Timber);
   Grain.SetColor("_BaseColor", theme.Timber * .48f); Stone.SetColor("_BaseColor", theme.Stone);
   _stoneInset.SetColor("_BaseColor", Color.Lerp(theme.Stone, Color.white, .16f)); Smoke.SetColor("_BaseColor", theme.Ground);
  }
  /// <summary>
  /// This overload takes the definition from BlastCastle.Pieces.
  /// </summary>
  public Transform BuildPiece(Transform parent, int id) { return BuildPiece(parent, BlastCastle.Pieces[id], id); }
  public Transform BuildPiece(Transform parent, BlastPiece definition, int id) {
   var root = new GameObject($"Target {id + 1} · {definition.Material}").transform; root.SetParent(parent, false);
   var geometry = new GameObject("Block geometry").transform; geometry.SetParent(root, false);
   // Parts are laid out in the canonical piece's size and then stretched to the requested size,
   // e.g. model 1×2×1 and requested 1×3×1 give a Y scale of 1.5. The id must index
   // BlastCastle.Pieces even when a custom definition is passed.
   var model = VectorConversions.ToUnity(BlastCastle.Pieces[id].HalfSize * 2); var requested = VectorConversions.ToUnity(definition.HalfSize * 2);
   geometry.localScale = new Vector3(requested.x / model.x, requested.y / model.y, requested.z / model.z);
   switch (definition.Material) {
    case BlastMaterial.Target:
     _characters.Build(geometry, definition.CharacterTier);
     break;
    case BlastMaterial.Bomb:
     Bomb(geometry);
     break;
    case BlastMaterial.Stone:
     Box(geometry, "Chalk stone block", Vector3.zero, model, Stone);
     // Thin inset at 77% size, sitting just in front of the -Z face.
     Box(geometry, "Stone face inset", new Vector3(0, 0, -model.z * .495f), new Vector3(model.x * .77f, model.y * .77f, .018f), _stoneInset);
     break;
    case BlastMaterial.Glass:
     Box(geometry, "Crystal block", Vector3.zero, model, Glass);
     // The sign loop runs for -1 and +1, placing rims on both sides.
     for (int sign = -1; sign <= 1; sign += 2) {
      Box(geometry, "Crystal rim", new Vector3(sign * (model.x / 2 - .055f), 0, -model.z / 2), new Vector3(.075f, model.y, .06f), GlassEdge);
      Box(geometry, "Crystal rim", new Vector3(0, sign * (model.y / 2 - .055f), -model.z / 2), new Vector3(model.x, .075f, .06f), GlassEdge);
     }
     // Gleam length is the smaller of 55% of the height or 110% of the width, and it is tilted
     // -24°.
     Box(geometry, "Crystal gleam", new Vector3(0, 0, -model.z / 2 - .01f), new Vector3(.065f, Mathf.Min(model.y * .55f, model.x * 1.1f), .035f), Cream).localRotation = Quaternion.Euler(0, 0, -24);
     break;
    default:
     // Taller than wide means vertical grain; square blocks use the across material.
     bool vertical = model.y > model.x;
     Box(geometry, "Painted timber", Vector3.zero, model, vertical ? Wood : _woodAcross);
     for (int sign = -1; sign <= 1; sign += 2) {
      // End grain and pegs sit 37% of the long side from the centre, on the front face.
      var pegCenter = vertical ? new Vector3(0, sign * model.y * .37f, -model.z * .5f) : new Vector3(sign * model.x * .37f, 0, -model.z * .5f);
      var endSize = vertical ? new Vector3(model.x * .92f, .09f, .025f) : new Vector3(.09f, model.y * .92f, .025f);
      Box(geometry, "Timber end grain", pegCenter, endSize, Grain);
      Ball(geometry, "Wooden peg", pegCenter + new Vector3(0, 0, -.025f), new Vector3(.09f, .09f, .04f), Cream);
     }
     break;
   }
   return root;
  }
  /// <summary>
  /// Bomb parts use a fixed 1.5 cube, so their size comes only from the geometry node's scale.
  /// </summary>
  void Bomb(Transform root) {
   Box(root, "Explosive crate", Vector3.zero, new Vector3(1.5f, 1.5f, 1.5f), Red);
   for (int sign = -1; sign <= 1; sign += 2) {
    // Frame bars at ±.64 sit at z -.765, just in front of the crate's -.75 face.
    Box(root, "Crate frame", new Vector3(sign * .64f, 0, -.765f), new Vector3(.14f, 1.5f, .08f), Wood);
    Box(root, "Crate frame", new Vector3(0, sign * .64f, -.765f), new Vector3(1.5f, .14f, .08f), Wood);
   }
   Box(root, "Painted TNT label", new Vector3(0, 0, -.79f), new Vector3(1.1f, .65f, .06f), Cream);
   // At z -.835 the text sits in front of the label plate, which ends at -.82.
   Label(root, "TNT", new Vector3(0, 0, -.835f), .5f, new Color(.7f, .13f, .08f));
  }
  public void Scenery(Transform root, BlastLevel layout) { new BlastIslandArt(this, _owned).Build(root, layout); }
  public Transform Box(Transform parent, string name, Vector3 position, Vector3 scale, Material material) {
   // Every box shares the single chamfered mesh and is placed and sized in the parent's local
   // space.
   var t = RangeGameProps.Part(parent, name, _rounded, material); t.localPosition = position; t.localScale = scale; return t;
  }
  public static Transform Ball(Transform parent, string name, Vector3 position, Vector3 scale, Material material) {
   // The primitive comes with a collider. It is disabled at once because Destroy only takes effect
   // at the end of the frame.
   var b = GameObject.CreatePrimitive(PrimitiveType.Sphere); b.name = name; var c = b.GetComponent<Collider>(); c.enabled = false;
   Object.Destroy(c); b.transform.SetParent(parent, false); b.transform.localPosition = position; b.transform.localScale = scale;
   b.GetComponent<Renderer>().sharedMaterial = material; return b.transform;
  }
  public static Transform Label(Transform parent, string text, Vector3 at, float size, Color color) {
   var g = new GameObject(text); g.transform.SetParent(parent, false); g.transform.localPosition = at;
   var m = g.AddComponent<TextMesh>(); m.text = text; m.anchor = TextAnchor.MiddleCenter; m.alignment = TextAlignment.Center;
   // characterSize scales with size, so size .5 gives .075.
   m.fontSize = 64; m.characterSize = size * .15f; m.color = color; return g.transform;
  }
  /// <summary>
  /// Builds a unit cube spanning ±.5 with every edge cut back by .04. It has 6 face quads inset to
  /// .46, 12 edge bevel quads and 8 corner triangles.
  /// </summary>
  static Mesh BevelBox() {
   Vector3 Axis(int axis) => axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
   var vertices = new List<Vector3>(); var triangles = new List<int>();
   void Face(Vector3[] face) {
    int first = vertices.Count;
    var normal = Vector3.Cross(face[1] - face[0], face[2] - face[0]);
    var center = Vector3.zero; foreach (var v in face) center += v;
    // Turns each face outward. The mesh is convex and centred on the origin, so a normal pointing
    // against the summed vertex position means the winding is reversed. Only the sign matters, so
    // the sum is never divided.
    if (Vector3.Dot(normal, center) < 0) System.Array.Reverse(face);
    vertices.AddRange(face);
    // Fan triangulation: a quad yields two triangles, a corner one.
    for (int i = 1; i < face.Length - 1; i++) triangles.AddRange(new[] { first, first + i, first + i + 1 });
   }
   for (int axis = 0; axis < 3; axis++) for (int sign = -1; sign <= 1; sign += 2) {
    var normal = Axis(axis) * sign * .5f; var a = Axis((axis + 1) % 3) * .46f; var b = Axis((axis + 2) % 3) * .46f;
    Face(new[]{ normal-a-b, normal+a-b, normal+a+b, normal-a+b });
   }
   // Axis pairs (0,1), (0,2), (1,2) times four sign combinations give the 12 edge bevels.
   for (int first = 0; first < 3; first++) for (int second = first + 1; second < 3; second++)
    for (int d1 = -1; d1 <= 1; d1 += 2) for (int d2 = -1; d2 <= 1; d2 += 2) {
     var along = Axis(first) * d1; var across = Axis(second) * d2; var other = Axis(3 - first - second) * .46f;
     Face(new[]{ along*.5f + across*.46f - other, along*.46f + across*.5f - other,
      along*.46f + across*.5f + other, along*.5f + across*.46f + other });
    }
   // One triangle per cube corner, cut across by the chamfer.
   for (int x=-1;x<=1;x+=2) for (int y=-1;y<=1;y+=2) for (int z=-1;z<=1;z+=2)
    Face(new[]{ new Vector3(x*.5f,y*.46f,z*.46f), new Vector3(x*.46f,y*.5f,z*.46f), new Vector3(x*.46f,y*.46f,z*.5f) });
   var mesh = new Mesh { name = "Chamfered toy block" };
   // Faces share no vertices, so the recalculated normals give flat shading per face.
   mesh.SetVertices(vertices); mesh.SetTriangles(triangles,0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
  }
 }
}
