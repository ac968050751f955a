using UnityEngine;

namespace SnakewaySurfer
{
    // Ties a texture made for one land object to that object's life: when the object is
    // destroyed, so is its texture.
    internal sealed class SurfOwned : MonoBehaviour
    {
        public Texture Owned;

        private void OnDestroy()
        {
            if (Owned != null) Object.Destroy(Owned);
        }
    }
}
