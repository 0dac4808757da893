using LannoRex.Connectors;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
	/// <summary>
	/// Repeats the body's shirt with this renderer's own copy of its cloth.
	///
	/// While the shirt still wears the source mesh, the material of its submesh is copied
	/// onto this renderer. As soon as it does not, the polo is fitted again to the body's
	/// current renderer.
	/// </summary>
	public sealed class GolferPoloFabric : MonoBehaviour
	{
		public Animator       body;
		public SkinnedMeshRenderer shirt;
		public Mesh           source;
		public int            submesh;

		SkinnedMeshRenderer _own;

		void LateUpdate()
		{
			// Without a body there is nothing to fit to, so the fabric is left as it is.
			if ( body == null ) return;

			if ( _own == null ) _own = GetComponent<SkinnedMeshRenderer>();

			if ( shirt == null || shirt.sharedMesh != source )
			{
				// The shirt has changed or gone: fit again to whatever renderer the body
				// wears now, as long as it has a mesh.
				SkinnedMeshRenderer head = GolferPolo.BodyRenderer( body );
				// Refit only when the body wears a renderer with a mesh that is not already this
				// shirt on the source mesh; otherwise every frame would refit to the same shirt.
				if ( head != null && head.sharedMesh != null && ( head != shirt || head.sharedMesh != source ) )
					GolferPolo.Fit( this );

				return;
			}

			Material[] mats = shirt.sharedMaterials;
			// An out-of-range or empty submesh leaves this renderer's material untouched rather
			// than throwing.
			if ( _own == null || submesh >= mats.Length || mats[ submesh ] == null ) return;

			Material[] own = _own.sharedMaterials;
			// Assigning sharedMaterials only on a change avoids touching the renderer every frame;
			// slot 0 always holds the copied cloth.
			if ( own.Length > 0 && own[ 0 ] != mats[ submesh ] )
			{
				own[ 0 ] = mats[ submesh ];
				_own.sharedMaterials = own;
			}
		}
	}
}
