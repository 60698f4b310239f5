/*
 * Keeps one deck attached to one ship Television. A persistent manager object polls for the first
 * active TV that has a mesh. It instantiates the deck prefab under that TV's ship anchor and
 * publishes the pair through ActiveTv and ActiveDeck, while NotifyTvReady skips the wait for the
 * next poll. Its Update also drives TelevisionPlayback and TelevisionCoWatch every frame, so those
 * advance only while the manager exists. Shutdown clears playback, drops the deck and destroys the
 * manager, and a later Init or NotifyTvReady creates a fresh one.
 */
using UnityEngine;

namespace Operator.Cassette
{
    /// <summary>
    /// Mod-level coordinator. Looks for the ship Television once a second and attaches a deck
    /// to it. The deck is a prefab instantiated under the TV's ship anchor. NotifyTvReady lets
    /// a Television that appears later attach right away. The manager object is created lazily
    /// and only while television cassette watching is enabled.
    /// </summary>
    internal sealed class CassetteTakerManager : MonoBehaviour
    {
        /// <summary>
        /// The single live manager. It is null before Init and after Shutdown, which is what
        /// IsRunning reports.
        /// </summary>
        private static CassetteTakerManager _instance;

        internal static bool IsRunning => _instance != null;
        internal static TVScript ActiveTv { get; private set; }
        internal static CassetteTakerDeck ActiveDeck { get; private set; }

        /// <summary>
        /// Cached across attaches. While the asset is missing it stays null, so each attach attempt
        /// retries the load.
        /// </summary>
        private static GameObject _deckPrefab;
        /// <summary>
        /// Keeps the missing-prefab error to a single log line instead of one per poll.
        /// </summary>
        private static bool _deckPrefabMissingLogged;

        private CassetteTakerDeck _deck;
        private TVScript _attachedTv;
        /// <summary>
        /// Time.time of the next TV search. It starts at zero, so the first Update searches at
        /// once.
        /// </summary>
        private float _nextPoll;

        internal static void Init()
        {
            if (!VideoCameraConfig.TelevisionCassetteWatching.Value)
            {
                return;
            }

            if (_instance != null)
            {
                return;
            }

            GameObject go = new GameObject("OperatorCassetteTakerManager");
            // The manager survives scene loads, so the deck keeps being re-attached as TVs appear
            // and disappear.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<CassetteTakerManager>();
        }

        internal static void Shutdown()
        {
            // Playback is cleared and ActiveTv reset even when no manager exists.
            TelevisionPlayback.ClearAll();
            ActiveTv = null;
            if (_instance != null)
            {
                _instance.Detach();
                Destroy(_instance.gameObject);
                _instance = null;
            }
        }

        internal static void NotifyTvReady(TVScript tv)
        {
            if (tv == null || tv.tvMesh == null)
            {
                return;
            }

            if (!VideoCameraConfig.TelevisionCassetteWatching.Value)
            {
                return;
            }

            // Creates the manager on first use. Attaching here means a TV that appears between
            // polls gets its deck in the same frame.
            Init();
            if (_instance != null)
            {
                _instance.AttachIfNeeded(tv);
            }
        }

        private void Update()
        {
            // These two run every frame ahead of the poll gate below; only the TV search is
            // throttled.
            TelevisionPlayback.Update();
            TelevisionCoWatch.Update();

            if (Time.time < _nextPoll)
            {
                return;
            }

            _nextPoll = Time.time + Constants.Television.AttachPollInterval;

            // Turning the setting off at runtime removes the deck at the next poll but leaves the
            // manager running.
            if (!VideoCameraConfig.TelevisionCassetteWatching.Value)
            {
                Detach();
                return;
            }

            TVScript tv = FindActiveTv();
            if (tv == null)
            {
                Detach();
                return;
            }

            AttachIfNeeded(tv);
        }

        private void AttachIfNeeded(TVScript tv)
        {
            // With the same TV and a live deck, only the static reference is refreshed. A
            // different TV, or a deck destroyed along with its parent (which Unity then compares
            // equal to null), triggers a full re-attach.
            if (_deck != null && _attachedTv == tv)
            {
                ActiveTv = tv;
                return;
            }

            AttachToTv(tv);
        }

        private static TVScript FindActiveTv()
        {
            // Takes the first match in FindObjectsOfType order, so with several eligible TVs the
            // choice follows that order.
            TVScript[] all = FindObjectsOfType<TVScript>();
            for (int i = 0; i < all.Length; i++)
            {
                TVScript tv = all[i];
                if (tv != null && tv.isActiveAndEnabled && tv.tvMesh != null)
                {
                    return tv;
                }
            }

            return null;
        }

        private void AttachToTv(TVScript tv)
        {
            // Any earlier deck is dropped first, so there is never more than one. If the prefab
            // then fails to load, nothing stays attached.
            Detach();

            GameObject prefab = LoadDeckPrefab();
            if (prefab == null)
            {
                return;
            }

            Transform anchor = GetAnchor(tv);
            // Parenting under the anchor makes the deck move with the ship. The position, rotation
            // and scale constants below are local to that anchor.
            GameObject deckInstance = Instantiate(prefab, anchor);
            deckInstance.name = "CassetteTakerDeck";
            deckInstance.transform.localPosition = Constants.Television.DeckLocalPosition;
            deckInstance.transform.localEulerAngles = Constants.Television.DeckLocalEuler;
            deckInstance.transform.localScale = Constants.Television.DeckLocalScale;

            // The behaviour is added at runtime rather than carried on the prefab, and Initialize
            // binds it to this TV.
            _deck = deckInstance.AddComponent<CassetteTakerDeck>();
            _deck.Initialize(tv);

            _attachedTv = tv;
            ActiveTv = tv;
            ActiveDeck = _deck;

            Plugin.Log.LogInfo("Cassette deck attached to ship Television.");
        }

        private void Detach()
        {
            if (_deck != null)
            {
                // Unity destroys the object at the end of the frame. The fields are cleared right
                // away so nothing reads the old deck in the meantime.
                Destroy(_deck.gameObject);
            }

            _deck = null;
            _attachedTv = null;
            ActiveTv = null;
            ActiveDeck = null;
        }

        private static Transform GetAnchor(TVScript tv)
        {
            // GetComponentInParent also checks the TV's own object. The anchor is therefore the
            // closest AutoParentToShip at or above the TV, or the TV itself if there is none.
            AutoParentToShip autoParent = tv.GetComponentInParent<AutoParentToShip>();
            return autoParent != null ? autoParent.transform : tv.transform;
        }

        private static GameObject LoadDeckPrefab()
        {
            if (_deckPrefab != null)
            {
                return _deckPrefab;
            }

            _deckPrefab = AssetsLoader.LoadOptionalAsset<GameObject>(Constants.Television.DeckPrefabAssetName);
            if (_deckPrefab == null && !_deckPrefabMissingLogged)
            {
                _deckPrefabMissingLogged = true;
                Plugin.Log.LogError("Deck prefab 'CassetteDeck' is missing from asset bundle.");
            }

            return _deckPrefab;
        }
    }
}
