// Stand-in for the game's spawn gun (Il2CppSLZ.Bonelab): it holds a crate and shows the crate's
// preview mesh in its previews. A stand-in: selecting a crate hands its preview mesh to the
// callback that puts it in place, and the game calls its update while a hand holds it.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Bonelab
{
    public class SpawnGun : MonoBehaviour
    {
        public SpawnableCrate _selectedCrate;
        public MeshFilter previewMesh, placerPreviewMesh, placerPreviewMesh2;

        /// <summary>The game selects a crate and loads its preview.</summary>
        public void SelectCrate(SpawnableCrate crate)
        {
            _selectedCrate = crate;
            SetPreviewMesh();
        }

        public void SetPreviewMesh() => _SetPreviewMesh_b__0(_selectedCrate != null ? _selectedCrate.PreviewMesh : null);

        /// <summary>The loaded preview mesh is handed here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _SetPreviewMesh_b__0(Mesh mesh)
        {
            if (previewMesh != null) previewMesh.sharedMesh = mesh;
        }

        /// <summary>Called every frame while a hand holds the gun: the placer previews show the crate.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHandAttachedUpdate(Hand hand)
        {
            var mesh = _selectedCrate != null ? _selectedCrate.PreviewMesh : null;
            if (placerPreviewMesh != null) placerPreviewMesh.sharedMesh = mesh;
            if (placerPreviewMesh2 != null) placerPreviewMesh2.sharedMesh = mesh;
        }
    }
}
