/*
 * Shows the deck in the build-mode placement preview. When a placed object appears or changes,
 * Sync looks up that object's deck. If the deck has a ghost mesh, Sync puts one copy under the
 * game's ghost mesh and one under its selection-outline mesh, keeping the deck's pose relative to
 * the object's main mesh. While attached, each Sync copies the enabled state and material from the
 * game's renderers. When placement ends, the copies are disabled rather than destroyed and are
 * reused next time.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Operator.Cassette
{
    /// <summary>
    /// The deck's build-mode preview. Copies of the deck's "ghost" mesh are parented under the
    /// game's ghost mesh and selection-outline mesh. Each frame they take over the enabled state
    /// and material of the matching game renderers.
    /// </summary>
    internal static class DeckGhost
    {
        private static PlaceableShipObject _target;
        private static MeshRenderer _ghost;
        private static MeshRenderer _outline;
        private static bool _shown;
        private static bool _attached;

        internal static void Sync(ShipBuildModeManager manager)
        {
            // Outside build mode the placing object is ignored, so leaving build mode hides the
            // copies.
            PlaceableShipObject placing = manager.InBuildMode ? manager.placingObject : null;
            if (placing == null)
            {
                if (_shown)
                {
                    Hide();
                }
                return;
            }

            // Attach runs once per placed object. A failed attach stays failed until placement
            // ends or another object is chosen; it is not retried on each call.
            if (!_shown || placing != _target)
            {
                _attached = Attach(manager, placing);
            }

            if (!_attached)
            {
                return;
            }

            Mirror(_ghost, manager.ghostObjectRenderer);
            Mirror(_outline, manager.selectionOutlineRenderer);
        }

        private static bool Attach(ShipBuildModeManager manager, PlaceableShipObject placing)
        {
            Hide();

            _target = placing;
            // Set before the checks below, so an object without a usable deck is not looked up
            // again on the next Sync.
            _shown = true;
            CassetteTakerDeck deck = placing.parentObject != null
                ? placing.parentObject.GetComponentInChildren<CassetteTakerDeck>() : null;

            Transform meshHolder = deck != null ? deck.transform.Find(Constants.Television.GhostObjectName) : null;
            MeshFilter filter = meshHolder != null ? meshHolder.GetComponent<MeshFilter>() : null;
            if (deck == null || filter == null || filter.sharedMesh == null || placing.mainMesh == null)
            {
                return false;
            }

            Transform main = placing.mainMesh.transform;
            Transform deckTransform = deck.transform;
            // The ghost copy uses a spread of 1, while the outline copy divides its offset by
            // OutlineScale.
            _ghost = Place(_ghost, manager.ghostObjectMesh.transform, Constants.Television.GhostRendererName,
                filter.sharedMesh, main, deckTransform, 1f);
            _outline = Place(_outline, manager.selectionOutlineMesh.transform,
                Constants.Television.OutlineRendererName, filter.sharedMesh, main, deckTransform, Constants.Television.OutlineScale);
            return true;
        }

        private static MeshRenderer Place(MeshRenderer renderer, Transform parent, string name,
            Mesh mesh, Transform main, Transform deck, float spread)
        {
            if (renderer == null)
            {
                GameObject go = new GameObject(name);
                go.AddComponent<MeshFilter>();
                renderer = go.AddComponent<MeshRenderer>();
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            Transform t = renderer.transform;
            // Keeps local coordinates when reparenting and takes the parent's layer.
            t.SetParent(parent, false);
            t.gameObject.layer = parent.gameObject.layer;
            // The deck's position is expressed in the main mesh's local space and its rotation
            // relative to the main mesh, so the copy sits where the deck sits on the real object.
            t.SetLocalPositionAndRotation(main.InverseTransformPoint(deck.position) / spread,
                Quaternion.Inverse(main.rotation) * deck.rotation);
            // Uses only the ratio of the x lossy scales. A deck at half the main mesh's scale gets
            // a local scale of 0.5 on every axis.
            t.localScale = Vector3.one * (deck.lossyScale.x / main.lossyScale.x);
            renderer.GetComponent<MeshFilter>().sharedMesh = mesh;
            // Starts hidden; Mirror turns it on from the game renderer's state.
            renderer.enabled = false;
            return renderer;
        }

        private static void Mirror(MeshRenderer renderer, MeshRenderer source)
        {
            if (renderer == null || source == null)
            {
                return;
            }

            // Each value is assigned only when it differs.
            if (renderer.enabled != source.enabled)
                renderer.enabled = source.enabled;
            if (renderer.sharedMaterial != source.sharedMaterial)
                renderer.sharedMaterial = source.sharedMaterial;
        }

        private static void Hide()
        {
            if (_ghost != null)
            {
                _ghost.enabled = false;
            }

            if (_outline != null)
            {
                _outline.enabled = false;
            }

            // Clearing _target means the next placement always re-attaches, even for the same
            // object.
            _target = null;
            _shown = false;
            _attached = false;
        }
    }
}
