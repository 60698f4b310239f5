/*
 * Adds cassette commands to the game's terminal and plays recorded video files on an overlay drawn
 * over the terminal screen. RegisterKeywords puts keyword and node objects into the terminal's
 * keyword array. The game hooks then call OnParsePlayerSentence to store the typed words,
 * OnLoadNewNode to write each command's reply text and OnRunTerminalEvent to carry the command
 * out, and the last two read the same stored words. Video comes from a VideoPlayer that renders
 * into a RenderTexture shown by a RawImage, with sound sent to an AudioSource under the terminal.
 * When co-watch or monitor transfer is enabled, commands go through those classes, which call back
 * into the Apply*Locally methods. All state is static and OnTerminalAwake resets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Operator.Cassette
{
    internal static class TerminalCassettePlayback
    {
        /// <summary>
        /// Names given to the overlay objects when they are created. None of these five is looked
        /// up by name later in this class.
        /// </summary>
        private const string OverlayCanvasName = "VideoCamCoWatchCanvas";

        private const string OverlayBoxName = "VideoCamCoWatchBox";

        private const string OverlayImageName = "VideoCamCoWatchOverlay";

        private const string OverlayPlayerName = "VideoCamCoWatchOverlayPlayer";

        private const string OverlayStatusName = "VideoCamCoWatchStatus";

        /// <summary>
        /// Snapshot of the terminal screen canvas layout. InitPose takes it once, and
        /// DestroyOverlay clears it so the next overlay reads the layout again.
        /// </summary>
        private static CanvasPose? _pose;

        /// <summary>
        /// Overlay hierarchy: a world-space canvas holds a black box, and the box holds the video
        /// image and the status text. The VideoPlayer is parented to the terminal, not to the
        /// canvas.
        /// </summary>
        private static Canvas _overlayCanvas;

        private static RawImage _overlayBox;

        private static RawImage _overlayImage;

        private static TextMeshProUGUI _overlayStatus;

        private static VideoPlayer _overlayPlayer;

        private static RenderTexture _overlayTexture;

        /// <summary>
        /// URL the overlay player was last pointed at. OnVideoPrepared and RefreshPlayback compare
        /// it with _currentPlaybackUrl to ignore stale prepares and to notice a lost source.
        /// </summary>
        private static string _overlayUrl = string.Empty;

        /// <summary>
        /// Video size that Layout letterboxes into the screen area. It is 640x360 until the real
        /// clip is prepared, and zero after DestroyOverlay.
        /// </summary>
        private static Vector2 _videoSize;

        /// <summary>
        /// Whether the last layout was for a player using the terminal while the overlay was
        /// visible. UpdateLayout only lays out again when this value flips.
        /// </summary>
        private static bool _atTerminal;

        /// <summary>
        /// Terminal text component, its ScrollRect rectangle and that rectangle's original
        /// offsetMax. Layout moves the text view below the video while a player uses the terminal,
        /// and RestoreText puts it back from _textTop.
        /// </summary>
        private static TMP_Text _screenText;

        private static RectTransform _textView;

        private static Vector2 _textTop;

        /// <summary>
        /// True only while Layout has moved the text view, so RestoreText does nothing when it has
        /// nothing to undo.
        /// </summary>
        private static bool _textMoved;

        /// <summary>
        /// Help word used when the configured one is blank or equals "help".
        /// </summary>
        private const string DefaultHelpKeyword = "ohelp";

        /// <summary>
        /// Name of the child object under the terminal that holds the playback AudioSource.
        /// GetPlaybackHost finds that child by this exact name, so a renamed host would not be
        /// reused.
        /// </summary>
        private const string AudioName = "VideoCamTerminalPlaybackAudio";

        private static bool _helpKeywordFallbackLogged;

        /// <summary>
        /// Values written to TerminalNode.terminalEvent for each command. OnLoadNewNode and
        /// OnRunTerminalEvent branch on them, and _ourNodes is keyed by them.
        /// </summary>
        private static readonly string EvtPlay = "vc_cassette_play";

        private static readonly string EvtStop = "vc_cassette_stop";

        private static readonly string EvtSave = "vc_cassette_save";

        private static readonly string EvtDelete = "vc_cassette_delete";

        private static readonly string EvtList = "vc_cassette_list";

        private static readonly string EvtHelp = "vc_cassette_help";

        private static readonly string EvtSlow = "vc_cassette_speed_slow";

        private static readonly string EvtNormal = "vc_cassette_speed_normal";

        private static readonly string EvtFast = "vc_cassette_speed_fast";

        private static readonly string EvtTurbo = "vc_cassette_speed_turbo";

        private static readonly string EvtPause = "vc_cassette_pause";

        private static readonly string EvtResume = "vc_cassette_resume";

        private static readonly string EvtVolume = "vc_cassette_volume";

        private static readonly string EvtTransfer = "vc_cassette_transfer";

        /// <summary>
        /// Event to node map for each command that registered. Both hooks ignore any event missing
        /// from this map, so a command whose word belongs to another keyword does nothing.
        /// </summary>
        private static readonly Dictionary<string, TerminalNode> _ourNodes = new Dictionary<string, TerminalNode>();

        /// <summary>
        /// Keeps RegisterKeywords to a single run until OnTerminalAwake clears it.
        /// </summary>
        private static bool _keywordsRegistered;

        /// <summary>
        /// Normalized cassette IDs that already have a keyword with play, save and delete nouns
        /// attached. It uses ordinal comparison because ToMatchKey has already normalized the keys.
        /// </summary>
        private static readonly HashSet<string> _registeredMatchKeys = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// One shared result node for every cassette ID keyword. Typing a bare ID shows its usage
        /// hint.
        /// </summary>
        private static TerminalNode _genericTapeInfoNode;

        /// <summary>
        /// Terminal whose keyword array was changed. It is set only once RegisterKeywords has
        /// created or reused at least one node, and while it is null RegisterCassetteId queues IDs.
        /// </summary>
        private static Terminal _activeTerminal;

        /// <summary>
        /// Verb keywords kept so that cassette IDs and volume numbers registered later can be added
        /// to their compatible nouns.
        /// </summary>
        private static TerminalKeyword _playVerbKw;

        private static TerminalKeyword _saveVerbKw;

        private static TerminalKeyword _deleteVerbKw;

        private static TerminalKeyword _volumeVerbKw;

        /// <summary>
        /// Playback flags. _joinedLate is set only by ApplyJoinLocally, and _playingFileName stays
        /// set after StopPlayback until a caller clears it.
        /// </summary>
        private static bool _isPlaying;

        private static bool _joinedLate;

        private static string _playingFileName = string.Empty;

        private static bool _pendingPlay;

        /// <summary>
        /// Pause requested by the user. RefreshPlayback keeps pausing the player while this is set,
        /// even after a new prepare starts playback.
        /// </summary>
        private static bool _userPaused;

        /// <summary>
        /// Words of the last typed line, lowercased and split on spaces and tabs. Index 0 is the
        /// command and index 1 its argument.
        /// </summary>
        private static string[] _lastTokens = Array.Empty<string>();

        private static string _currentPlaybackUrl = string.Empty;

        /// <summary>
        /// Seek position waiting for the player to be prepared. -1 means no seek is pending.
        /// </summary>
        private static double _pendingSeekSeconds = -1d;

        /// <summary>
        /// Playback volume from 0 to 1. It is kept across stops and applied when audio is set up,
        /// and OnTerminalAwake resets it to full.
        /// </summary>
        private static float _sessionPlaybackVolume = 1f;

        private static AudioSource _playbackAudioSource;

        /// <summary>
        /// Cassette IDs reported before any terminal was registered. RegisterKeywords registers
        /// them and then empties the list.
        /// </summary>
        private static readonly List<string> _pendingMatchKeys = new List<string>();

        /// <summary>
        /// File this machine waits to receive. Any non-empty value makes IsWaitingForFile true.
        /// </summary>
        private static string _pendingReceiveFileName = string.Empty;

        /// <summary>
        /// Wait timer for _pendingReceiveFileName. UpdatePendingReceive asks it whether the
        /// transfer stalled or nothing is coming.
        /// </summary>
        private static readonly ClipWait _pendingWait = new ClipWait();

        /// <summary>
        /// Last status message shown, so UpdatePrepareStatus can skip redrawing the same text.
        /// </summary>
        private static string _lastStatusText = string.Empty;

        /// <summary>
        /// Resets registration and playback state for a fresh terminal so RegisterKeywords runs
        /// again. It then destroys the overlay so it is rebuilt against the new terminal.
        /// _pendingMatchKeys is not cleared, so IDs queued earlier still register later.
        /// </summary>
        internal static void OnTerminalAwake()
        {
            _keywordsRegistered = false;
            _ourNodes.Clear();
            _registeredMatchKeys.Clear();
            _genericTapeInfoNode = null;
            _activeTerminal = null;
            _playVerbKw = null;
            _saveVerbKw = null;
            _deleteVerbKw = null;
            _volumeVerbKw = null;
            _helpKeywordFallbackLogged = false;
            _pendingPlay = false;
            _isPlaying = false;
            _userPaused = false;
            _pendingSeekSeconds = -1d;
            _sessionPlaybackVolume = 1f;
            _playbackAudioSource = null;
            DestroyOverlay();
        }

        /// Register cassette commands.
        internal static void RegisterKeywords(Terminal terminal)
        {
            // Runs once per terminal awake. The flag is set before the try block, so a failure
            // part way through is logged and not retried on later calls.
            if (terminal == null || terminal.terminalNodes == null)
            {
                return;
            }

            if (_keywordsRegistered)
            {
                return;
            }

            _keywordsRegistered = true;
            try
            {
                // Word and event pairs to register. The help word comes from configuration, and
                // the transfer command is added only when ShipMonitors is available.
                string helpKeyword = GetHelpKeyword();
                List<(string word, string evt)> toCreate = new List<(string, string)>
                {
                    (Constants.Terminal.KeywordPlay, EvtPlay),
                    (Constants.Terminal.KeywordStop, EvtStop),
                    (Constants.Terminal.KeywordSave, EvtSave),
                    (Constants.Terminal.KeywordDelete, EvtDelete),
                    (Constants.Terminal.KeywordList, EvtList),
                    (helpKeyword, EvtHelp),
                    (Constants.Terminal.KeywordSlow, EvtSlow),
                    (Constants.Terminal.KeywordNormal, EvtNormal),
                    (Constants.Terminal.KeywordFast, EvtFast),
                    (Constants.Terminal.KeywordTurbo, EvtTurbo),
                    (Constants.Terminal.KeywordPause, EvtPause),
                    (Constants.Terminal.KeywordResume, EvtResume),
                    (Constants.Terminal.KeywordVolume, EvtVolume)
                };
                if (ShipMonitors.Available)
                {
                    toCreate.Add((Constants.Terminal.KeywordTransfer, EvtTransfer));
                }

                TerminalKeyword[] existing = terminal.terminalNodes.allKeywords;
                int existingCount = existing.Length;
                // Index of existing keywords by word, ignoring case. The first keyword with a
                // given word wins, and a null word is indexed as an empty string.
                Dictionary<string, TerminalKeyword> byWord = new Dictionary<string, TerminalKeyword>(StringComparer.OrdinalIgnoreCase);
                foreach (TerminalKeyword kw in existing)
                {
                    if (kw == null)
                    {
                        continue;
                    }

                    string w = kw.word ?? string.Empty;
                    if (!byWord.ContainsKey(w))
                    {
                        byWord[w] = kw;
                    }
                }

                List<TerminalKeyword> added = new List<TerminalKeyword>();
                int reused = 0;
                foreach ((string word, string evt) in toCreate)
                {
                    // A word that is already taken is reused only if it is one of this class's own
                    // keywords, which have the name prefix and a result node. Its node is rebound
                    // to the event and tracked again. Any other owner makes the command
                    // unavailable.
                    if (byWord.TryGetValue(word, out TerminalKeyword collidingKw))
                    {
                        bool ourLeftover = (collidingKw.name ?? string.Empty).StartsWith("VideoCamCassetteKeyword_", StringComparison.Ordinal) && collidingKw.specialKeywordResult != null;
                        if (ourLeftover)
                        {
                            TerminalNode leftoverNode = collidingKw.specialKeywordResult;
                            leftoverNode.terminalEvent = evt;
                            _ourNodes[evt] = leftoverNode;
                            if (evt == EvtPlay)
                            {
                                _playVerbKw = collidingKw;
                            }

                            if (evt == EvtSave)
                            {
                                _saveVerbKw = collidingKw;
                            }

                            if (evt == EvtDelete)
                            {
                                _deleteVerbKw = collidingKw;
                            }

                            if (evt == EvtVolume)
                            {
                                _volumeVerbKw = collidingKw;
                            }

                            reused++;
                            continue;
                        }

                        Plugin.Log.LogWarning("Terminal keyword '" + word + "' belongs to another mod, that cassette command is unavailable.");
                        continue;
                    }

                    // New command: one node carries the event, and one keyword points to it
                    // through specialKeywordResult.
                    bool isPlay = evt == EvtPlay;
                    TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
                    node.name = isPlay ? "VideoCamCassettePlayNode" : "VideoCamCassetteNode_" + evt;
                    node.displayText = string.Empty;
                    node.clearPreviousText = true;
                    node.terminalEvent = evt;
                    // Play, save, delete, volume and transfer are marked as verbs with themselves
                    // as default verb, so the terminal can pair them with ID or number nouns. Both
                    // branches give the keyword the same result node.
                    bool isVerb = isPlay || evt == EvtSave || evt == EvtDelete || evt == EvtVolume || evt == EvtTransfer;
                    TerminalKeyword newKw = ScriptableObject.CreateInstance<TerminalKeyword>();
                    newKw.name = "VideoCamCassetteKeyword_" + word;
                    newKw.word = word;
                    newKw.isVerb = isVerb;
                    newKw.accessTerminalObjects = false;
                    newKw.compatibleNouns = Array.Empty<CompatibleNoun>();
                    if (isVerb)
                    {
                        newKw.defaultVerb = newKw;
                        newKw.specialKeywordResult = node;
                    }
                    else
                    {
                        newKw.defaultVerb = null;
                        newKw.specialKeywordResult = node;
                    }

                    if (isPlay)
                    {
                        _playVerbKw = newKw;
                    }

                    if (evt == EvtSave)
                    {
                        _saveVerbKw = newKw;
                    }

                    if (evt == EvtDelete)
                    {
                        _deleteVerbKw = newKw;
                    }

                    if (evt == EvtVolume)
                    {
                        _volumeVerbKw = newKw;
                    }

                    added.Add(newKw);
                    _ourNodes[evt] = node;
                    // Adding the new keyword to the index lets a later entry with the same word
                    // see it as taken.
                    byWord[word] = newKw;
                }

                if (added.Count > 0)
                {
                    // Appends the new keywords after the existing ones in a single resize, then
                    // assigns the array back because resizing makes a new array.
                    Array.Resize(ref existing, existingCount + added.Count);
                    for (int i = 0; i < added.Count; i++)
                    {
                        existing[existingCount + i] = added[i];
                    }

                    terminal.terminalNodes.allKeywords = existing;
                }

                if (reused > 0)
                {
                    Plugin.Log.LogDebug(string.Format("Reused {0} cassette terminal keywords from previous session.", reused));
                }

                // No command could be created or reused, so ID nouns, volume nouns and the help
                // entry are skipped.
                if (_ourNodes.Count == 0)
                {
                    Plugin.Log.LogError("Could not register any cassette terminal commands.");
                    return;
                }

                // Cache terminal for late lookups (e.g. updating play verb's compatible nouns).
                _activeTerminal = terminal;
                // Needs _activeTerminal and _volumeVerbKw, so it must run after both are set.
                RegisterVolumeNouns();

                // Catch-all tape info node for IDs typed into terminal.
                _genericTapeInfoNode = ScriptableObject.CreateInstance<TerminalNode>();
                // ID keywords created later point at this node. It has an empty event, so the
                // hooks ignore it and only its fixed text shows.
                _genericTapeInfoNode.name = "VideoCamCassetteIdInfoNode";
                _genericTapeInfoNode.displayText = "\n>CASSETTE ID RECOGNISED.\n Type 'play <ID>' to play it on terminal screen.\n Type 'save <ID>' to save it to library.\n Type 'delete <ID>' to remove it from library.\n\n";
                _genericTapeInfoNode.clearPreviousText = true;
                _genericTapeInfoNode.terminalEvent = string.Empty;

                // Now that allKeywords exist, register any tape IDs that arrived early.
                if (_pendingMatchKeys.Count > 0)
                {
                    // IDs that arrived before the terminal was ready are registered now.
                    foreach (string key in _pendingMatchKeys)
                    {
                        RegisterMatchKey(key);
                    }

                    _pendingMatchKeys.Clear();
                }

                // Adds the help word to the game's list of other commands, once.
                AddHelpEntry(terminal);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(string.Format("Failed to register cassette terminal commands: {0}", ex));
            }
        }

        /// Make typing a cassette's ID into the terminal recognised as a keyword.
        public static void RegisterCassetteId(string displayId)
        {
            // IDs are normalized with ToMatchKey first. An empty key is dropped, and a key that is
            // already registered is skipped.
            string matchKey = CassetteIdGenerator.ToMatchKey(displayId);
            if (string.IsNullOrEmpty(matchKey))
            {
                return;
            }

            if (_registeredMatchKeys.Contains(matchKey))
            {
                return;
            }

            // With no registered terminal yet, the key is queued once and handled when
            // RegisterKeywords finishes.
            if (_activeTerminal == null || _activeTerminal.terminalNodes == null)
            {
                if (!_pendingMatchKeys.Contains(matchKey))
                {
                    _pendingMatchKeys.Add(matchKey);
                }

                return;
            }

            RegisterMatchKey(matchKey);
        }

        /// <summary>
        /// Finds or creates a keyword for the ID and attaches it as a noun of the play, save and
        /// delete verbs, so "play &lt;id&gt;" reaches the play node. An existing keyword with the
        /// same word, of any owner, is reused as is. The key is recorded only after every step
        /// succeeds, so a failed attempt can be retried.
        /// </summary>
        private static void RegisterMatchKey(string matchKey)
        {
            if (_registeredMatchKeys.Contains(matchKey))
            {
                return;
            }

            if (_activeTerminal == null || _activeTerminal.terminalNodes == null)
            {
                return;
            }

            try
            {
                TerminalKeyword[] existing = _activeTerminal.terminalNodes.allKeywords;
                TerminalKeyword idKw = null;
                foreach (TerminalKeyword kw in existing)
                {
                    if (kw != null && string.Equals(kw.word, matchKey, StringComparison.OrdinalIgnoreCase))
                    {
                        idKw = kw;
                        break;
                    }
                }

                if (idKw == null)
                {
                    idKw = ScriptableObject.CreateInstance<TerminalKeyword>();
                    idKw.name = "VideoCamCassetteIdKeyword_" + matchKey;
                    idKw.word = matchKey;
                    idKw.isVerb = false;
                    idKw.defaultVerb = null;
                    idKw.accessTerminalObjects = false;
                    idKw.specialKeywordResult = _genericTapeInfoNode;
                    idKw.compatibleNouns = Array.Empty<CompatibleNoun>();
                    // A new keyword is appended by copying the array one slot longer and assigning
                    // it back to the terminal.
                    int len = existing.Length;
                    Array.Resize(ref existing, len + 1);
                    existing[len] = idKw;
                    _activeTerminal.terminalNodes.allKeywords = existing;
                }

                // Add a context specific compatible noun for Play if missing.
                if (_playVerbKw != null && _ourNodes.TryGetValue(EvtPlay, out TerminalNode playNode))
                {
                    AppendCompatibleNoun(_playVerbKw, idKw, playNode);
                }

                // Context specific compatible noun for Save.
                if (_saveVerbKw != null && _ourNodes.TryGetValue(EvtSave, out TerminalNode saveNode))
                {
                    AppendCompatibleNoun(_saveVerbKw, idKw, saveNode);
                }

                // Context specific compatible noun for Delete.
                if (_deleteVerbKw != null && _ourNodes.TryGetValue(EvtDelete, out TerminalNode deleteNode))
                {
                    AppendCompatibleNoun(_deleteVerbKw, idKw, deleteNode);
                }

                _registeredMatchKeys.Add(matchKey);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(string.Format("Failed to register cassette terminal keyword: {0}", e));
            }
        }

        /// <summary>
        /// Adds a verb and noun pair unless the noun is already paired with this verb. An existing
        /// pair keeps its old result node. A null noun list counts as empty.
        /// </summary>
        private static void AppendCompatibleNoun(TerminalKeyword verb, TerminalKeyword noun, TerminalNode result)
        {
            CompatibleNoun[] existing = verb.compatibleNouns ?? Array.Empty<CompatibleNoun>();
            foreach (CompatibleNoun compatible in existing)
            {
                if (compatible != null && compatible.noun == noun)
                {
                    return;
                }
            }

            CompatibleNoun pair = new CompatibleNoun(noun, result);
            int len = existing.Length;
            Array.Resize(ref existing, len + 1);
            existing[len] = pair;
            verb.compatibleNouns = existing;
        }

        /// Registers the numbers 0-100 as nouns of the volume verb.
        private static void RegisterVolumeNouns()
        {
            // Makes 101 words, "0" to "100", into nouns of the volume verb, so "volume 40" is
            // parsed as verb plus noun. A keyword that already uses a number word is reused. The
            // array is assigned back once after the loop.
            if (_activeTerminal == null || _activeTerminal.terminalNodes == null)
            {
                return;
            }

            if (_volumeVerbKw == null)
            {
                return;
            }

            if (!_ourNodes.TryGetValue(EvtVolume, out TerminalNode volumeNode))
            {
                return;
            }

            TerminalKeyword[] existing = _activeTerminal.terminalNodes.allKeywords;
            for (int i = 0; i <= 100; i++)
            {
                string word = i.ToString();
                TerminalKeyword valueKw = null;
                foreach (TerminalKeyword kw in existing)
                {
                    if (kw != null && string.Equals(kw.word, word, StringComparison.OrdinalIgnoreCase))
                    {
                        valueKw = kw;
                        break;
                    }
                }

                if (valueKw == null)
                {
                    valueKw = ScriptableObject.CreateInstance<TerminalKeyword>();
                    valueKw.name = "VideoCamCassetteVolumePercent_" + word;
                    valueKw.word = word;
                    valueKw.isVerb = false;
                    valueKw.defaultVerb = null;
                    valueKw.accessTerminalObjects = false;
                    valueKw.specialKeywordResult = volumeNode;
                    valueKw.compatibleNouns = Array.Empty<CompatibleNoun>();
                    int len = existing.Length;
                    Array.Resize(ref existing, len + 1);
                    existing[len] = valueKw;
                }

                AppendCompatibleNoun(_volumeVerbKw, valueKw, volumeNode);
            }

            _activeTerminal.terminalNodes.allKeywords = existing;
        }

        /// <summary>
        /// Trims and lowercases the configured word, falling back when the result is empty. For
        /// example, "  OHelp " becomes "ohelp" and null becomes the fallback.
        /// </summary>
        private static string KeywordOrDefault(string configured, string fallback)
        {
            string trimmed = (configured ?? string.Empty).Trim().ToLowerInvariant();
            if (!string.IsNullOrEmpty(trimmed))
            {
                return trimmed;
            }

            return fallback;
        }

        /// The word used to open the command list, falling back to "ohelp" if blank or "help".
        private static string GetHelpKeyword()
        {
            // For example, a configured "HELP" lowercases to "help", matches, and "ohelp" is
            // returned. A blank value already falls back in KeywordOrDefault.
            string configured = KeywordOrDefault(VideoCameraConfig.TerminalHelpKeyword.Value, DefaultHelpKeyword);
            if (!string.Equals(configured, "help", StringComparison.OrdinalIgnoreCase))
            {
                return configured;
            }

            if (!_helpKeywordFallbackLogged)
            {
                _helpKeywordFallbackLogged = true;
            }

            return DefaultHelpKeyword;
        }

        /// Add an entry for the command list to the game's own HELP screen.
        private static void AddHelpEntry(Terminal terminal)
        {
            // Without a page listing the other commands, no help entry is added.
            TerminalNode otherNode = FindOtherCommandsNode(terminal);
            if (otherNode == null)
            {
                return;
            }

            // Entry written as ">OHELP" (the help word in upper case) followed by a one-line
            // description.
            string help = GetHelpKeyword();
            string command = ">" + help.ToUpperInvariant();
            string description = "To view cassette commands.";

            string current = otherNode.displayText ?? string.Empty;
            // Skips the entry when the page already has the command line, or has the help word
            // together with one of the known heading phrases. This keeps the entry from being
            // added twice across awakes.
            if (ContainsIgnoreCase(current, command) || (ContainsIgnoreCase(current, help) && (ContainsIgnoreCase(current, "operator cassette commands") || ContainsIgnoreCase(current, "video camera cassette commands"))))
            {
                return;
            }

            // Makes the existing text end in a blank line before the entry. Text ending in
            // "commands" gets "\n\n", text ending in "\n" gets one more "\n", and empty text gets
            // nothing.
            if (!string.IsNullOrEmpty(current) && !current.EndsWith('\n'))
            {
                current += "\n";
            }

            if (!string.IsNullOrEmpty(current) && !current.EndsWith("\n\n", StringComparison.Ordinal))
            {
                current += "\n";
            }

            otherNode.displayText = current + command + "\n" + description + "\n";
        }

        /// Finds the page listing the other commands.
        private static TerminalNode FindOtherCommandsNode(Terminal terminal)
        {
            // Looks first for the keyword "other" and uses its result. Failing that, it takes the
            // first special node whose text mentions "other commands", and it returns null when
            // neither exists.
            TerminalKeyword[] allKeywords = terminal.terminalNodes?.allKeywords;
            if (allKeywords != null)
            {
                foreach (TerminalKeyword keyword in allKeywords)
                {
                    if (keyword == null || keyword.specialKeywordResult == null)
                    {
                        continue;
                    }

                    if (string.Equals(keyword.word, "other", StringComparison.OrdinalIgnoreCase))
                    {
                        return keyword.specialKeywordResult;
                    }
                }
            }

            List<TerminalNode> specialNodes = terminal.terminalNodes?.specialNodes;
            if (specialNodes != null)
            {
                foreach (TerminalNode node in specialNodes)
                {
                    if (node == null)
                    {
                        continue;
                    }

                    string displayText = node.displayText ?? string.Empty;
                    if (ContainsIgnoreCase(displayText, "other commands"))
                    {
                        return node;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Ordinal search that ignores case. A match anywhere in the text counts.
        /// </summary>
        private static bool ContainsIgnoreCase(string text, string value)
        {
            return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// Captures canvas, size and position.
        internal static void InitPose(Terminal terminal)
        {
            // Captures the pose only once, until DestroyOverlay clears it. Cast to RectTransform
            // holds because a Canvas always uses one.
            if (_pose != null)
            {
                return;
            }

            Canvas screen = terminal.terminalUIScreen;
            RectTransform rect = (RectTransform)screen.transform;
            _pose = new CanvasPose
            {
                Parent = rect.parent,
                AnchorMin = rect.anchorMin,
                AnchorMax = rect.anchorMax,
                Pivot = rect.pivot,
                SizeDelta = rect.sizeDelta,
                Position = rect.localPosition,
                Rotation = rect.localRotation,
                Scale = rect.localScale,
                SortingLayerId = screen.sortingLayerID,
                SortingOrder = screen.sortingOrder,
                ShaderChannels = screen.additionalShaderChannels,
            };

            // The ScrollRect is searched in parents, inactive ones included. Its current top
            // offset becomes the baseline that RestoreText returns to.
            _screenText = terminal.screenText.textComponent;
            ScrollRect scroll = terminal.screenText.GetComponentInParent<ScrollRect>(true);
            if (scroll != null)
            {
                _textView = (RectTransform)scroll.transform;
                _textTop = _textView.offsetMax;
            }
        }

        /// The canvas following the terminal screen.
        private static Canvas CreateOverlayCanvas(Terminal terminal)
        {
            // Reuses the existing canvas. Otherwise it builds a sibling of the terminal screen
            // canvas under the same parent, copying its transform and sorting. This puts the
            // overlay on the screen, and the sorting boost draws it above the terminal canvas.
            if (_overlayCanvas != null)
            {
                return _overlayCanvas;
            }

            InitPose(terminal);
            CanvasPose pose = _pose.Value;
            GameObject canvasObject = new GameObject(OverlayCanvasName, typeof(RectTransform));
            canvasObject.transform.SetParent(pose.Parent, false);
            _overlayCanvas = canvasObject.AddComponent<Canvas>();
            _overlayCanvas.renderMode = RenderMode.WorldSpace;
            _overlayCanvas.sortingLayerID = pose.SortingLayerId;
            _overlayCanvas.sortingOrder = pose.SortingOrder + Constants.Terminal.OverlaySortingBoost;
            _overlayCanvas.additionalShaderChannels = pose.ShaderChannels;

            RectTransform canvasRect = (RectTransform)canvasObject.transform;
            canvasRect.anchorMin = pose.AnchorMin;
            canvasRect.anchorMax = pose.AnchorMax;
            canvasRect.pivot = pose.Pivot;
            canvasRect.sizeDelta = pose.SizeDelta;
            canvasRect.localPosition = pose.Position;
            canvasRect.localRotation = pose.Rotation;
            canvasRect.localScale = pose.Scale;

            // The box fills the screen area in black. The image inside it stays disabled until
            // video plays, and the whole canvas starts inactive until something shows it.
            Vector2 boxSize = new Vector2(Constants.Terminal.ScreenWidth, Constants.Terminal.ScreenHeight);
            Vector3 boxPosition = new Vector3(Constants.Terminal.ScreenCenter.x, Constants.Terminal.ScreenCenter.y, Constants.Terminal.OverlayDepth);
            _overlayBox = CreateImage(OverlayBoxName, canvasRect, boxSize, boxPosition);
            _overlayBox.color = Color.black;
            _overlayImage = CreateImage(OverlayImageName, _overlayBox.rectTransform, boxSize, Vector3.zero);
            _overlayImage.enabled = false;
            canvasObject.SetActive(false);
            return _overlayCanvas;
        }

        /// <summary>
        /// Centered anchors and pivot let size and anchoredPosition3D place the image directly. The
        /// z value of the position gives the overlay depth. raycastTarget is off so the image does
        /// not catch pointer events.
        /// </summary>
        private static RawImage CreateImage(string name, Transform parent, Vector2 size, Vector3 position)
        {
            GameObject imageObject = new GameObject(name, typeof(RectTransform));
            imageObject.transform.SetParent(parent, false);
            RawImage image = imageObject.AddComponent<RawImage>();
            image.raycastTarget = false;
            RectTransform rect = image.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            rect.anchoredPosition3D = position;
            return image;
        }

        /// <summary>
        /// Builds the status text lazily inside the box and copies the terminal text's font,
        /// material, color, style and spacing. The font size is scaled from the terminal's, or a
        /// fixed size is used when there is no font. The text is stretched to fill the box.
        /// </summary>
        private static TextMeshProUGUI GetStatusText(Terminal terminal)
        {
            CreateOverlayCanvas(terminal);
            if (_overlayStatus != null)
            {
                return _overlayStatus;
            }

            GameObject statusObject = new GameObject(OverlayStatusName, typeof(RectTransform));
            statusObject.transform.SetParent(_overlayBox.transform, false);
            _overlayStatus = statusObject.AddComponent<TextMeshProUGUI>();
            TMP_Text terminalText = terminal.screenText != null ? terminal.screenText.textComponent : null;
            if (terminalText != null && terminalText.font != null)
            {
                _overlayStatus.font = terminalText.font;
                _overlayStatus.fontSharedMaterial = terminalText.fontSharedMaterial;
                _overlayStatus.color = terminalText.color;
                _overlayStatus.fontStyle = terminalText.fontStyle;
                _overlayStatus.characterSpacing = terminalText.characterSpacing;
                _overlayStatus.fontSize = terminalText.fontSize * Constants.Terminal.StatusFontScale;
            }
            else
            {
                _overlayStatus.fontSize = Constants.Terminal.StatusFallbackFontSize;
            }

            _overlayStatus.alignment = TextAlignmentOptions.Center;
            _overlayStatus.enableWordWrapping = true;
            _overlayStatus.overflowMode = TextOverflowModes.Overflow;
            _overlayStatus.raycastTarget = false;
            RectTransform statusRect = _overlayStatus.rectTransform;
            statusRect.anchorMin = Vector2.zero;
            statusRect.anchorMax = Vector2.one;
            statusRect.offsetMin = Vector2.zero;
            statusRect.offsetMax = Vector2.zero;
            return _overlayStatus;
        }

        /// <summary>
        /// Shows a status message on the black box with the video image hidden. If nothing is
        /// playing, the layout first returns to a 16:9 placeholder. The text is also stored for
        /// UpdatePrepareStatus to compare against.
        /// </summary>
        internal static void ShowPrepareStatus(Terminal terminal, string message)
        {
            Canvas canvas = CreateOverlayCanvas(terminal);
            TextMeshProUGUI status = GetStatusText(terminal);
            _lastStatusText = message;
            if (!_isPlaying)
            {
                FitVideo(640f, 360f);
            }

            if (_overlayImage != null)
            {
                _overlayImage.enabled = false;
            }

            status.text = message;
            status.enabled = true;
            canvas.gameObject.SetActive(true);
        }

        /// <summary>
        /// Clears the stored status and hides the text. The video image comes back only if playback
        /// is running.
        /// </summary>
        internal static void HidePrepareStatus()
        {
            _lastStatusText = string.Empty;
            if (_overlayStatus != null)
            {
                _overlayStatus.enabled = false;
            }

            if (_overlayImage != null)
            {
                _overlayImage.enabled = _isPlaying;
            }
        }

        /// Hidden player that decodes the file into the screen area texture.
        private static VideoPlayer GetOverlayPlayer(Terminal terminal)
        {
            // Created once under the terminal's transform, not under the canvas, which is why
            // DestroyOverlay destroys it separately. ConfigureVideoPlayer sets these settings
            // again before each clip.
            CreateOverlayCanvas(terminal);
            if (_overlayPlayer != null)
            {
                return _overlayPlayer;
            }

            GameObject playerObject = new GameObject(OverlayPlayerName);
            playerObject.transform.SetParent(terminal.transform, false);
            _overlayPlayer = playerObject.AddComponent<VideoPlayer>();
            _overlayPlayer.playOnAwake = false;
            _overlayPlayer.renderMode = VideoRenderMode.RenderTexture;
            _overlayPlayer.aspectRatio = VideoAspectRatio.Stretch;
            _overlayPlayer.source = VideoSource.Url;
            _overlayPlayer.isLooping = false;
            _overlayPlayer.skipOnDrop = true;
            return _overlayPlayer;
        }

        /// Points drawing at the render texture, making a new one when the size changes.
        private static void UseTexture(int width, int height)
        {
            // A new texture is made when there is none, when it was lost (IsCreated false) or when
            // the size changed. The old one is released and destroyed, and the player and image
            // are pointed at the new one. The texture is always cleared to black so an old frame
            // never shows.
            RenderTexture texture = _overlayTexture;
            if (texture == null || !texture.IsCreated() || texture.width != width || texture.height != height)
            {
                if (texture != null)
                {
                    texture.Release();
                    UnityEngine.Object.Destroy(texture);
                }

                texture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
                {
                    name = "CoWatchOverlayRT",
                };
                texture.Create();
                _overlayTexture = texture;
                if (_overlayPlayer != null)
                {
                    _overlayPlayer.targetTexture = texture;
                }

                if (_overlayImage != null)
                {
                    _overlayImage.texture = texture;
                }
            }

            TelevisionPlayback.ClearBlack(texture);
        }

        /// Fitting the video, sizing and positioning the box for current mode.
        private static void FitVideo(float videoWidth, float videoHeight)
        {
            // Stores the size and lays out at once, so box and image follow the new aspect ratio.
            _videoSize = new Vector2(videoWidth, videoHeight);
            Layout();
        }

        /// Repositioning the overlay box with terminal screen.
        internal static void UpdateLayout(Terminal terminal)
        {
            // Lays out again only when "player at terminal with overlay visible" changes, so
            // calling it often costs little.
            bool atNow = terminal.terminalInUse && _overlayCanvas != null && _overlayCanvas.gameObject.activeSelf;
            if (atNow == _atTerminal)
            {
                return;
            }

            _atTerminal = atNow;
            Layout();
        }

        /// <summary>
        /// Two layouts. Away from the terminal, the box fills the screen and the video is
        /// letterboxed inside it. At the terminal, the video fits into the screen height minus
        /// TextSpace and is pinned to the top, and the text view's top moves to just under it. For
        /// example, with center.y 0, height 400 and drawn height 225, the top is 200 and the box
        /// center is 87.5.
        /// </summary>
        private static void Layout()
        {
            // Needs the captured text view, because without it the text cannot be moved and the
            // full-screen layout is used instead.
            bool atTerminal = _atTerminal && _textView != null;
            if (!atTerminal)
            {
                RestoreText();
            }

            if (_overlayBox == null || _overlayImage == null)
            {
                return;
            }

            float boxWidth = Constants.Terminal.ScreenWidth;
            float boxHeight = Constants.Terminal.ScreenHeight;
            Vector2 center = Constants.Terminal.ScreenCenter;
            RectTransform boxRect = _overlayBox.rectTransform;
            if (!atTerminal)
            {
                (float drawW, float drawH) = Letterbox.Fit(_videoSize.x, _videoSize.y, boxWidth, boxHeight);
                boxRect.sizeDelta = new Vector2(boxWidth, boxHeight);
                boxRect.anchoredPosition = center;
                _overlayImage.rectTransform.sizeDelta = new Vector2(drawW, drawH);
                return;
            }

            // viewBottom leaves three text rows plus a margin between the video's bottom edge and
            // the new top of the text view.
            float viewHeight = boxHeight - Constants.Terminal.TextSpace;
            (float drawWidth, float drawHeight) = Letterbox.Fit(_videoSize.x, _videoSize.y, boxWidth, viewHeight);
            float top = center.y + (boxHeight / 2f);
            boxRect.sizeDelta = new Vector2(boxWidth, drawHeight);
            boxRect.anchoredPosition = new Vector2(center.x, top - (drawHeight / 2f));
            _overlayImage.rectTransform.sizeDelta = new Vector2(drawWidth, drawHeight);
            float viewBottom = (top - drawHeight) + (3f * GetRowHeight()) + Constants.Terminal.TextMargin;
            _textView.offsetMax = new Vector2(_textTop.x, viewBottom);
            _textMoved = true;
        }

        /// <summary>
        /// Puts the text view back at its captured offset. _textMoved makes repeated calls cheap
        /// and harmless.
        /// </summary>
        private static void RestoreText()
        {
            if (!_textMoved)
            {
                return;
            }

            _textMoved = false;
            if (_textView != null)
            {
                _textView.offsetMax = _textTop;
            }
        }

        /// <summary>
        /// Height of one text line: font size times the font's line height over its point size. For
        /// example, size 20, line height 36 and point size 30 give 24. It is 0 without a font or
        /// with a non-positive point size, and Layout then leaves only the margin.
        /// </summary>
        private static float GetRowHeight()
        {
            if (_screenText == null || _screenText.font == null)
            {
                return 0f;
            }

            TMP_FontAsset font = _screenText.font;
            UnityEngine.TextCore.FaceInfo face = font.faceInfo;
            if (face.pointSize <= 0f)
            {
                return 0f;
            }

            return (_screenText.fontSize * face.lineHeight) / face.pointSize;
        }

        /// <summary>
        /// Ignores prepares from a stopped session, another player or an older URL. It then sizes
        /// the texture from the video's pixel size within the overlay limits, applies any pending
        /// seek and starts playback. If the user had paused, RefreshPlayback pauses again on its
        /// next call.
        /// </summary>
        private static void OnVideoPrepared(VideoPlayer vp)
        {
            if (!_isPlaying || vp != _overlayPlayer || _overlayUrl != _currentPlaybackUrl)
            {
                return;
            }

            (int textureWidth, int textureHeight) = Letterbox.PickSize((int)vp.width, (int)vp.height, Constants.Terminal.OverlayMaxWidth, Constants.Terminal.OverlayMaxHeight, Constants.Terminal.OverlayFallbackWidth, Constants.Terminal.OverlayFallbackHeight);
            UseTexture(textureWidth, textureHeight);
            FitVideo(textureWidth, textureHeight);
            if (_pendingSeekSeconds >= 0d)
            {
                vp.time = _pendingSeekSeconds;
                _pendingSeekSeconds = -1d;
            }

            vp.Play();
        }

        /// <summary>
        /// Does nothing before CreateOverlayCanvas has run.
        /// </summary>
        private static void ShowOverlay()
        {
            if (_overlayCanvas == null)
            {
                return;
            }

            if (_overlayImage != null)
            {
                _overlayImage.enabled = true;
            }

            _overlayCanvas.gameObject.SetActive(true);
        }

        /// <summary>
        /// Also clears _atTerminal and lays out, so the terminal text view is always restored when
        /// the overlay hides.
        /// </summary>
        private static void HideOverlay()
        {
            if (_overlayImage != null)
            {
                _overlayImage.enabled = false;
            }

            if (_overlayCanvas != null)
            {
                _overlayCanvas.gameObject.SetActive(false);
            }

            _atTerminal = false;
            Layout();
        }

        /// Removing everything, playback object, canvas and its texture, resetting state.
        private static void DestroyOverlay()
        {
            // Handlers are removed before the player is destroyed so no callback reaches a dead
            // object. Errors from destruction are swallowed so that every field below is still
            // reset.
            try
            {
                RestoreText();
                if (_overlayPlayer != null)
                {
                    _overlayPlayer.loopPointReached -= OnVideoFinished;
                    _overlayPlayer.errorReceived -= OnVideoError;
                    _overlayPlayer.prepareCompleted -= OnVideoPrepared;
                    UnityEngine.Object.Destroy(_overlayPlayer.gameObject);
                }

                if (_overlayCanvas != null)
                {
                    UnityEngine.Object.Destroy(_overlayCanvas.gameObject);
                }

                if (_overlayTexture != null)
                {
                    _overlayTexture.Release();
                    UnityEngine.Object.Destroy(_overlayTexture);
                }
            }
            catch (Exception)
            {
            }

            _overlayPlayer = null;
            _overlayUrl = string.Empty;
            _overlayCanvas = null;
            _overlayBox = null;
            _overlayImage = null;
            _overlayTexture = null;
            _overlayStatus = null;
            _pose = null;
            _videoSize = Vector2.zero;
            _atTerminal = false;
            _screenText = null;
            _textView = null;
        }

        /// Called after any terminal node loads.
        internal static void OnLoadNewNode(Terminal terminal, TerminalNode node)
        {
            // Writes the reply text of this class's nodes just as they load, using the stored
            // typed words. The Describe methods only check conditions and never act, and the
            // matching Exec methods in OnRunTerminalEvent make the change. Nodes are shared, so
            // their displayText is rewritten each time.
            if (terminal == null || node == null)
            {
                return;
            }

            string evt = node.terminalEvent ?? string.Empty;
            if (!_ourNodes.ContainsKey(evt))
            {
                return;
            }

            if (evt == EvtPlay)
            {
                node.displayText = DescribePlay(terminal);
            }
            else if (evt == EvtStop)
            {
                node.displayText = "\n>PLAYBACK STOPPED.\n\n";
            }
            else if (evt == EvtSave)
            {
                node.displayText = DescribeSave();
            }
            else if (evt == EvtDelete)
            {
                node.displayText = DescribeDelete();
            }
            else if (evt == EvtList)
            {
                node.displayText = DescribeList();
            }
            else if (evt == EvtHelp)
            {
                node.displayText = DescribeHelp();
            }
            else if (evt == EvtSlow)
            {
                node.displayText = FormatStatus("PLAYBACK SPEED - 0.5x.");
            }
            else if (evt == EvtNormal)
            {
                node.displayText = FormatStatus("PLAYBACK SPEED - 1x.");
            }
            else if (evt == EvtFast)
            {
                node.displayText = FormatStatus("PLAYBACK SPEED - 2x.");
            }
            else if (evt == EvtTurbo)
            {
                node.displayText = FormatStatus("PLAYBACK SPEED - 4x.");
            }
            else if (evt == EvtPause)
            {
                node.displayText = FormatStatus("PLAYBACK PAUSED. Type 'resume' to resume the playback.");
            }
            else if (evt == EvtResume)
            {
                node.displayText = FormatStatus("PLAYBACK RESUMED.");
            }
            else if (evt == EvtVolume)
            {
                node.displayText = DescribeVolume();
            }
            else if (evt == EvtTransfer)
            {
                node.displayText = DescribeTransfer();
            }
        }

        /// Reply for "transfer", copying the playing recording onto the ship.
        private static string DescribeTransfer()
        {
            // The reply only looks at local playback. ExecTransfer can also copy what an active
            // monitor transfer is playing.
            string word = Constants.Terminal.KeywordTransfer;
            if (!IsPlaying || string.IsNullOrEmpty(PlayingFileName))
            {
                return "\nNOTHING PLAYING TO TRANSFER.\nType 'play <ID>' first, then '" + word + "'.\n\n";
            }

            return FormatStatus("TRANSFERRED TO SHIP MONITOR.");
        }

        /// <summary>
        /// Same lookup order as ExecPlay. It reports no argument, an unknown ID, a file still
        /// merging or being written, a file missing from disk, or playing. The typed ID is echoed
        /// in upper case.
        /// </summary>
        private static string DescribePlay(Terminal terminal)
        {
            string typed = ArgAfterVerb();
            if (string.IsNullOrEmpty(typed))
            {
                return "\nUSAGE: play <CASSETTE-ID>\n\nScan or hold cassette to get its ID.\n\n";
            }

            if (!TryFindCassette(typed, out string fileName, out string filePath, out string _))
            {
                return "\nNO CASSETTE WITH ID '" + typed.ToUpperInvariant() + "' FOUND.\n\n";
            }

            if (string.IsNullOrEmpty(filePath))
            {
                // Cassette is known but its file is not on disk yet.
                if (CassetteLibrary.IsMergePending(fileName))
                {
                    return "\nMERGING FILM FOR [" + typed.ToUpperInvariant() + "]...\n\n";
                }

                if (CassetteItem.IsEncodingFile(fileName))
                {
                    return "\nWRITING TAPE [" + typed.ToUpperInvariant() + "]...\n\n";
                }

                return "\nFILE FOR '" + typed.ToUpperInvariant() + "' NOT ON DISK.\n  Expected: " + fileName + "\n\n";
            }

            string status = "PLAYING [" + typed.ToUpperInvariant() + "] - '" + fileName + "'.\n";
            return FormatStatus(status);
        }

        /// <summary>
        /// Looks only at cassettes present in the scene and reports a tape still being written. The
        /// success text uses the cassette's own ID, not what was typed.
        /// </summary>
        private static string DescribeSave()
        {
            string typed = ArgAfterVerb();
            if (string.IsNullOrEmpty(typed))
            {
                return "\nUSAGE: save <CASSETTE-ID>\n.\n\n";
            }

            string normalized = CassetteIdGenerator.ToMatchKey(typed);
            CassetteItem cassette = FindWorldCassette(normalized);
            if (cassette == null)
            {
                return "\nNO CASSETTE WITH ID [" + typed.ToUpperInvariant() + "] FOUND.\n\n";
            }

            if (cassette.IsEncoding)
            {
                return "\nTAPE [" + typed.ToUpperInvariant() + "] IS STILL BEING WRITTEN.\n\n";
            }

            return "\nSAVED [" + cassette.CassetteId.ToUpperInvariant() + "] TO LIBRARY.\n\n";
        }

        /// <summary>
        /// Only library entries count here. The extra line tells the user that, with
        /// KeepUnsavedPerLobby on, the recording file goes too.
        /// </summary>
        private static string DescribeDelete()
        {
            string typed = ArgAfterVerb();
            if (string.IsNullOrEmpty(typed))
            {
                return "\nUSAGE: delete <CASSETTE-ID>\n  Removes saved cassette from the library.\n\n";
            }

            if (!TryGetLibraryEntry(typed, out CassetteLibrary.Entry entry))
            {
                return "\nNO SAVED CASSETTE WITH ID '" + typed.ToUpperInvariant() + "' FOUND.\n\n";
            }

            // When recording files are kept unsaved, deleting the entry removes those files.
            if (VideoCameraConfig.KeepUnsavedPerLobby.Value)
            {
                return "\nDELETED [" + entry.Id.ToUpperInvariant() + "] FROM LIBRARY.\n Associated recording file will also be deleted.\n\n";
            }

            return "\nDELETED [" + entry.Id.ToUpperInvariant() + "] FROM LIBRARY.\n\n";
        }

        /// <summary>
        /// Lists library entries newest first by SavedAt, with the ID padded to 16, the value to 5
        /// after '$' and the timestamp to 18. Duration is in whole seconds, so 12.6 prints as
        /// "13s".
        /// </summary>
        private static string DescribeList()
        {
            IReadOnlyDictionary<string, CassetteLibrary.Entry> entries = CassetteLibrary.All;
            if (entries.Count == 0)
            {
                return "\nNO SAVED CASSETTES.\n  type 'save <ID>' to add it.\n\n";
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("\nSAVED CASSETTES ------------------------------\n");
            foreach (KeyValuePair<string, CassetteLibrary.Entry> pair in entries.OrderByDescending((KeyValuePair<string, CassetteLibrary.Entry> e) => e.Value.SavedAt))
            {
                CassetteLibrary.Entry entry = pair.Value;
                sb.Append(' ').Append(entry.Id.ToUpperInvariant().PadRight(16)).Append('$').Append(entry.ScrapValue.ToString().PadRight(5)).Append(' ').Append(entry.Timestamp.PadRight(18)).Append(' ').Append(entry.Duration.ToString("F0")).Append('s')
                    .Append('\n');
            }

            sb.Append(" ----------------------------------------------\n");
            sb.Append(" (").Append(entries.Count).Append(" saved; '")
                .Append(Constants.Terminal.KeywordPlay)
                .Append(" <id>' to play)\n\n");
            return sb.ToString();
        }

        /// <summary>
        /// Built from the same keyword constants used in registration, so renamed words show here
        /// too. Transfer is listed under the same ShipMonitors condition that registers it.
        /// </summary>
        private static string DescribeHelp()
        {
            string play = Constants.Terminal.KeywordPlay;
            string stop = Constants.Terminal.KeywordStop;
            string save = Constants.Terminal.KeywordSave;
            string delete = Constants.Terminal.KeywordDelete;
            string list = Constants.Terminal.KeywordList;
            string help = GetHelpKeyword();
            string slow = Constants.Terminal.KeywordSlow;
            string normal = Constants.Terminal.KeywordNormal;
            string fast = Constants.Terminal.KeywordFast;
            string turbo = Constants.Terminal.KeywordTurbo;
            string pause = Constants.Terminal.KeywordPause;
            string resume = Constants.Terminal.KeywordResume;
            string volume = Constants.Terminal.KeywordVolume;
            StringBuilder sb = new StringBuilder();
            sb.Append('>').Append(play.ToUpperInvariant()).Append(" <ID>\n");
            sb.Append("To play cassette.\n\n");
            sb.Append('>').Append(stop.ToUpperInvariant()).Append('\n');
            sb.Append("To stop playback.\n\n");
            sb.Append('>').Append(save.ToUpperInvariant()).Append(" <ID>\n");
            sb.Append("To save cassette to the library.\n\n");
            sb.Append('>').Append(delete.ToUpperInvariant()).Append(" <ID>\n");
            sb.Append("To delete cassette from the saved library.\n\n");
            sb.Append('>').Append(list.ToUpperInvariant()).Append('\n');
            sb.Append("To list saved cassettes.\n\n");
            sb.Append('>').Append(help.ToUpperInvariant()).Append('\n');
            sb.Append("To show this command list.\n\n");
            sb.Append('>').Append(slow.ToUpperInvariant()).Append(" / ").Append(normal.ToUpperInvariant()).Append(" / ").Append(fast.ToUpperInvariant()).Append(" / ")
                .Append(turbo.ToUpperInvariant())
                .Append('\n');
            sb.Append("To change playback speed.\n\n");
            sb.Append('>').Append(pause.ToUpperInvariant()).Append(" / ").Append(resume.ToUpperInvariant()).Append('\n');
            sb.Append("To pause or resume playback.\n\n");
            sb.Append('>').Append(volume.ToUpperInvariant()).Append(" <0-100>\n");
            sb.Append("To set playback volume.\n\n");
            if (ShipMonitors.Available)
            {
                sb.Append('>').Append(Constants.Terminal.KeywordTransfer.ToUpperInvariant()).Append('\n');
                sb.Append("To move playing recording onto the ship monitor.\n\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// With no argument, the current volume and the usage are shown. For example, "volume 40%"
        /// parses to 40 and replies "PLAYBACK VOLUME - 40%.", while "volume 150" is rejected with
        /// the current value.
        /// </summary>
        private static string DescribeVolume()
        {
            string volume = Constants.Terminal.KeywordVolume;
            string typed = ArgAfterVerb();
            int currentPct = GetVolumePercent();
            if (string.IsNullOrEmpty(typed))
            {
                return string.Format("\nTERMINAL PLAYBACK VOLUME: {0}%\n", currentPct) + "USAGE: " + volume + " <0-100>\n\n";
            }

            if (!TryParseVolumePercent(typed, out int pct))
            {
                return "\nINVALID VOLUME VALUE '" + typed + "'.\n" + "USAGE: " + volume + " <0-100>\n" + string.Format("CURRENT: {0}%\n\n", currentPct);
            }

            return FormatStatus(string.Format("PLAYBACK VOLUME - {0}%.", pct));
        }

        /// Starting reply, ending reply with a blank line to prevent from bunching up.
        private static string FormatStatus(string message)
        {
            // Wraps a message in one leading newline and a trailing blank line. For example,
            // "X.\n" becomes "\nX.\n\n", and null gives "\n\n\n".
            string trimmed = message?.TrimEnd() ?? string.Empty;
            return "\n" + trimmed + "\n\n";
        }

        /// When terminal reads a player's sentence, store the typed words.
        internal static void OnParsePlayerSentence(Terminal terminal)
        {
            // terminal.textAdded counts the characters typed at the end of the screen text. It is
            // clamped so Substring stays in range, and zero or negative clears the tokens.
            try
            {
                if (terminal == null || terminal.screenText == null)
                {
                    return;
                }

                string screenContent = terminal.screenText.text ?? string.Empty;
                int typedLength = Mathf.Clamp(terminal.textAdded, 0, screenContent.Length);
                if (typedLength <= 0)
                {
                    _lastTokens = Array.Empty<string>();
                    return;
                }

                // For example, a tail of "  PLAY  AB12 " becomes the tokens ["play", "ab12"]. Any
                // error leaves no tokens, so commands then act as if nothing was typed.
                string line = screenContent.Substring(screenContent.Length - typedLength).Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(line))
                {
                    _lastTokens = Array.Empty<string>();
                    return;
                }

                _lastTokens = line.Split(new char[]
                {
                    ' ',
                    '\t'
                }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Failed to read typed terminal line: " + ex.Message);
                _lastTokens = Array.Empty<string>();
            }
        }

        /// <summary>
        /// Returns the second word, or null for a bare command. Any words after the second are
        /// ignored.
        /// </summary>
        private static string ArgAfterVerb()
        {
            if (_lastTokens.Length < 2)
            {
                return null;
            }

            return _lastTokens[1];
        }

        /// Connecting overlay playback object to file, clip, source and clip state.
        private static void ConfigureVideoPlayer(Terminal terminal, string filePath)
        {
            // Stops the current clip and resets the texture and layout to the fallback size until
            // the real size is known. The player is pointed at the file, and prepare starts
            // asynchronously, ending in OnVideoPrepared.
            VideoPlayer player = GetOverlayPlayer(terminal);
            player.Stop();
            AudioSource audio = GetPlaybackAudio(terminal);
            audio?.Stop();
            UseTexture(Constants.Terminal.OverlayFallbackWidth, Constants.Terminal.OverlayFallbackHeight);
            FitVideo(640f, 360f);
            player.renderMode = VideoRenderMode.RenderTexture;
            player.targetTexture = _overlayTexture;
            player.aspectRatio = VideoAspectRatio.Stretch;
            player.isLooping = false;
            player.playOnAwake = false;
            player.playbackSpeed = 1f;

            // Sound goes through the terminal's playback AudioSource only when one exists. Volume
            // is applied before playback starts.
            if (audio != null)
            {
                player.audioOutputMode = VideoAudioOutputMode.AudioSource;
                player.controlledAudioTrackCount = 1;
                player.SetTargetAudioSource(0, audio);
                ApplyPlaybackVolume(terminal);
            }

            player.clip = null;
            player.source = VideoSource.Url;
            _currentPlaybackUrl = "file://" + filePath.Replace('\\', '/');
            player.url = _currentPlaybackUrl;
            _overlayUrl = _currentPlaybackUrl;
            _userPaused = false;
            _pendingSeekSeconds = -1d;
            // Each handler is removed before it is added, so it stays subscribed once no matter
            // how often this runs.
            player.loopPointReached -= OnVideoFinished;
            player.loopPointReached += OnVideoFinished;
            player.errorReceived -= OnVideoError;
            player.errorReceived += OnVideoError;
            player.prepareCompleted -= OnVideoPrepared;
            player.prepareCompleted += OnVideoPrepared;
            player.Prepare();
        }

        /// Called after terminal loads anything.
        internal static void OnLoadTerminalImage(Terminal terminal, TerminalNode node)
        {
            // Acts only while _pendingPlay is set and only for this class's play node. It turns
            // the terminal's own video player and image back on, starts the player if idle, and
            // then clears the flag.
            if (!_pendingPlay)
            {
                return;
            }

            if (terminal == null || node == null)
            {
                return;
            }

            if (terminal.videoPlayer == null || terminal.terminalImage == null)
            {
                return;
            }

            string evt = node.terminalEvent ?? string.Empty;
            string name = node.name ?? string.Empty;
            if (evt != EvtPlay && name != "VideoCamCassettePlayNode")
            {
                return;
            }

            try
            {
                terminal.videoPlayer.enabled = true;
                terminal.terminalImage.enabled = true;
                if (!terminal.videoPlayer.isPlaying)
                {
                    terminal.videoPlayer.Play();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(string.Format("Failed to restore terminal video image: {0}", ex));
            }

            _pendingPlay = false;
        }

        /// <summary>
        /// During playback, the speed, pause, resume and volume commands report true. Play, stop
        /// and other nodes report false.
        /// </summary>
        internal static bool ShouldSkipImage(TerminalNode node)
        {
            if (!_isPlaying || node == null)
            {
                return false;
            }

            string evt = node.terminalEvent ?? string.Empty;
            return IsTransportEvent(evt);
        }

        private static bool IsTransportEvent(string evt)
        {
            return evt == EvtSlow || evt == EvtNormal || evt == EvtFast || evt == EvtTurbo || evt == EvtPause || evt == EvtResume || evt == EvtVolume;
        }

        /// <summary>
        /// Finds the terminal by scene search, not from the cache. _joinedLate is read before
        /// StopPlayback clears it, so only a machine that did not join late asks co-watch to stop
        /// for everyone.
        /// </summary>
        private static void OnVideoFinished(VideoPlayer vp)
        {
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            bool locallyStarted = _joinedLate;
            StopPlayback(terminal);
            if (TerminalCoWatch.Enabled && !locallyStarted)
            {
                TerminalCoWatch.RequestStop();
            }
        }

        /// Restores the source of a playback that lost it and keeps it playing or paused as wanted.
        internal static void RefreshPlayback(Terminal terminal)
        {
            // Runs only during playback with the player, image and texture in place. It repoints
            // the player if its source or URL drifted and applies a pending seek once prepared. It
            // keeps a user pause, or restarts a prepared player that is idle.
            if (!_isPlaying)
            {
                return;
            }

            if (_overlayPlayer == null || _overlayImage == null || _overlayTexture == null)
            {
                return;
            }

            if (_overlayPlayer.source != VideoSource.Url || _overlayUrl != _currentPlaybackUrl)
            {
                _overlayPlayer.source = VideoSource.Url;
                _overlayPlayer.url = _currentPlaybackUrl;
                _overlayUrl = _currentPlaybackUrl;
                _overlayPlayer.targetTexture = _overlayTexture;
                _overlayPlayer.Prepare();
            }

            if (_pendingSeekSeconds >= 0d && _overlayPlayer.isPrepared)
            {
                _overlayPlayer.time = _pendingSeekSeconds;
                _pendingSeekSeconds = -1d;
            }

            if (_userPaused)
            {
                if (_overlayPlayer.isPlaying)
                {
                    _overlayPlayer.Pause();
                }

                return;
            }

            if (_overlayPlayer.isPrepared && !_overlayPlayer.isPlaying)
            {
                _overlayPlayer.Play();
            }
        }

        /// <summary>
        /// A failure is logged. A full local stop, which also prunes the received clip, happens
        /// only if the player is not running.
        /// </summary>
        private static void OnVideoError(VideoPlayer vp, string message)
        {
            Plugin.Log.LogError("Cassette playback failed: " + message);
            if (!vp.isPlaying)
            {
                ApplyStopLocally();
            }
        }

        /// <summary>
        /// With co-watch on, leaving the terminal keeps a running or preparing session alive. In
        /// every other case it stops playback.
        /// </summary>
        internal static void OnQuitTerminal(Terminal terminal)
        {
            if (TerminalCoWatch.Enabled)
            {
                if (_isPlaying || TerminalCoWatch.IsPreparingLocally)
                {
                    return;
                }
            }

            StopPlayback(terminal);
        }

        /// Stopping playback, in both co-watch cases, leaving the file on disk.
        public static void StopPlayback(Terminal terminal)
        {
            // With nothing playing and the overlay hidden there is nothing to stop. Flags are
            // cleared before the player calls, so state is reset even if stopping throws, and the
            // finally block always hides the overlay. _playingFileName is left to callers.
            if (!_isPlaying && (_overlayCanvas == null || !_overlayCanvas.gameObject.activeSelf))
            {
                _pendingPlay = false;
                return;
            }

            _isPlaying = false;
            _joinedLate = false;
            _pendingPlay = false;
            _userPaused = false;
            _pendingSeekSeconds = -1d;
            try
            {
                if (_overlayPlayer != null)
                {
                    _overlayPlayer.Stop();
                }

                // FindPlaybackAudio never creates an AudioSource, so stopping never adds one.
                AudioSource audio = terminal != null ? FindPlaybackAudio(terminal) : null;
                audio?.Stop();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Failed to stop cassette playback: " + ex.Message);
            }
            finally
            {
                HideOverlay();
            }
        }

        /// Resolving typed ID to a file, from held tape, library or a world tape.
        private static bool TryFindCassette(string id, out string fileName, out string filePath, out string source)
        {
            // Looks up the ID in the held tape, then the library, then tapes in the scene, and the
            // first match wins. A merged file name replaces the original and its path is looked up
            // again. It returns true when the ID is known even if filePath is null, and callers
            // treat that as "not on disk yet".
            fileName = string.Empty;
            filePath = null;
            source = string.Empty;
            string normalized = CassetteIdGenerator.ToMatchKey(id);
            if (string.IsNullOrEmpty(normalized))
            {
                return false;
            }

            bool known = false;
            CassetteItem heldCassette = GetHeldCassette();
            if (heldCassette != null && CassetteIdGenerator.ToMatchKey(heldCassette.CassetteId) == normalized)
            {
                fileName = heldCassette.FileName;
                filePath = heldCassette.FindLocalPath();
                source = "held tape";
                known = true;
            }

            if (!known)
            {
                foreach (KeyValuePair<string, CassetteLibrary.Entry> saved in CassetteLibrary.All)
                {
                    if (CassetteIdGenerator.ToMatchKey(saved.Value.Id) == normalized)
                    {
                        fileName = saved.Value.FileName;
                        filePath = CassetteLibrary.FindLocalPath(saved.Value);
                        source = "library";
                        known = true;
                        break;
                    }
                }
            }

            if (!known)
            {
                CassetteItem worldCassette = FindWorldCassette(normalized);
                if (worldCassette == null)
                {
                    return false;
                }

                fileName = worldCassette.FileName;
                filePath = worldCassette.FindLocalPath();
                source = "world tape";
            }

            string merged = CassetteLibrary.GetMergedName(fileName);
            if (!string.Equals(merged, fileName, StringComparison.OrdinalIgnoreCase))
            {
                fileName = merged;
                filePath = FindFilePath(merged);
            }

            return true;
        }

        private static CassetteItem FindWorldCassette(string typedKey)
        {
            // Scans every CassetteItem in the scene on each call and returns the first whose
            // normalized ID matches.
            foreach (CassetteItem candidate in UnityEngine.Object.FindObjectsOfType<CassetteItem>())
            {
                if (candidate != null && CassetteIdGenerator.ToMatchKey(candidate.CassetteId) == typedKey)
                {
                    return candidate;
                }
            }

            return null;
        }

        private static CassetteItem GetHeldCassette()
        {
            // Null when there is no local player or it holds nothing, and also when the held item
            // is not a cassette.
            PlayerControllerB player = StartOfRound.Instance.localPlayerController;
            if (player == null)
            {
                return null;
            }

            GrabbableObject held = player.currentlyHeldObjectServer;
            if (!(held != null))
            {
                return null;
            }

            return held.GetComponent<CassetteItem>();
        }

        private static bool TryGetLibraryEntry(string typedId, out CassetteLibrary.Entry entry)
        {
            // An ID that normalizes to empty never matches. Otherwise the first library entry with
            // the same normalized ID is returned.
            entry = null;
            string normalized = CassetteIdGenerator.ToMatchKey(typedId);
            if (string.IsNullOrEmpty(normalized))
            {
                return false;
            }

            foreach (KeyValuePair<string, CassetteLibrary.Entry> pair in CassetteLibrary.All)
            {
                if (!(CassetteIdGenerator.ToMatchKey(pair.Value.Id) != normalized))
                {
                    entry = pair.Value;
                    return true;
                }
            }

            return false;
        }

        /// Executing a terminal event, after game runs a command.
        internal static void OnRunTerminalEvent(Terminal terminal, TerminalNode node)
        {
            // Carries out the command after the game has run it. Events not in _ourNodes are
            // ignored, and any exception is logged with the event name so the terminal keeps
            // working.
            if (terminal == null || node == null)
            {
                return;
            }

            string evt = node.terminalEvent ?? string.Empty;
            if (!_ourNodes.ContainsKey(evt))
            {
                return;
            }

            try
            {
                if (evt == EvtPlay)
                {
                    ExecPlay(terminal);
                }
                else if (evt == EvtStop)
                {
                    // Stop goes to an active monitor transfer first, then to co-watch. Only
                    // without either are waiting, playback and leftover segments cleared here.
                    if (TerminalMonitorTransfer.IsActive)
                    {
                        TerminalMonitorTransfer.RequestStop();
                    }
                    else if (TerminalCoWatch.Enabled)
                    {
                        TerminalCoWatch.RequestStop();
                    }
                    else
                    {
                        _pendingReceiveFileName = string.Empty;
                        _pendingWait.Clear();
                        StopPlayback(terminal);
                        // A stopped transfer leaves oversized segment files in the output folder.
                        VideoCameraItem.RetrySegmentCleanup();
                    }
                }
                else if (evt == EvtSave)
                {
                    ExecSave();
                }
                else if (evt == EvtDelete)
                {
                    ExecDelete();
                }
                else if (evt != EvtList && evt != EvtHelp)
                {
                    // List and help only need their reply text. Transport kinds are 0 pause, 1
                    // resume, 2 speed (with the multiplier) and 3 volume.
                    if (evt == EvtSlow)
                    {
                        BroadcastTransport(2, 0.5f);
                    }
                    else if (evt == EvtNormal)
                    {
                        BroadcastTransport(2, 1f);
                    }
                    else if (evt == EvtFast)
                    {
                        BroadcastTransport(2, 2f);
                    }
                    else if (evt == EvtTurbo)
                    {
                        BroadcastTransport(2, 4f);
                    }
                    else if (evt == EvtPause)
                    {
                        BroadcastTransport(0, 0f);
                    }
                    else if (evt == EvtResume)
                    {
                        BroadcastTransport(1, 0f);
                    }
                    else if (evt == EvtVolume)
                    {
                        ExecVolume(terminal);
                    }
                    else if (evt == EvtTransfer)
                    {
                        ExecTransfer();
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(string.Format("Cassette terminal command '{0}' failed: {1}", evt, ex));
            }
        }

        /// <summary>
        /// Mirrors DescribePlay. It does nothing without an argument or with an unknown ID, and it
        /// clears any earlier wait before starting.
        /// </summary>
        private static void ExecPlay(Terminal terminal)
        {
            string typed = ArgAfterVerb();
            if (string.IsNullOrEmpty(typed))
            {
                return;
            }

            if (!TryFindCassette(typed, out string fileName, out string filePath, out string _))
            {
                return;
            }

            _pendingReceiveFileName = string.Empty;
            _pendingWait.Clear();
            // Starting another clip abandons a monitor transfer still playing.
            if (TerminalMonitorTransfer.IsActive)
            {
                TerminalMonitorTransfer.RequestStop();
            }

            // In co-watch only the file name is sent, and each machine finds the file itself
            // through ApplyPlayLocally.
            if (TerminalCoWatch.Enabled && !string.IsNullOrEmpty(fileName))
            {
                TerminalCoWatch.RequestPlay(fileName);
                return;
            }

            // With no file on disk, waiting starts only when a merge or write is still running.
            // Otherwise nothing happens, and the reply already says the file is missing.
            if (string.IsNullOrEmpty(filePath))
            {
                if (CassetteLibrary.IsMergePending(fileName) || CassetteItem.IsEncodingFile(fileName))
                {
                    WaitForFile(terminal, fileName);
                }

                return;
            }

            _playingFileName = fileName;
            StartPlaybackLocal(terminal, filePath);
        }

        /// <summary>
        /// ConfigureVideoPlayer runs first because it resets pause and seek. _isPlaying is set
        /// before HidePrepareStatus so the video image is turned back on.
        /// </summary>
        private static void StartPlaybackLocal(Terminal terminal, string filePath)
        {
            ConfigureVideoPlayer(terminal, filePath);
            _isPlaying = true;
            _joinedLate = false;
            _pendingPlay = false;
            SetupHandler(terminal);
            HidePrepareStatus();
            ShowOverlay();
        }

        /// Copying whatever is playing, here or on the machine the host watches, onto the ship monitors.
        private static void ExecTransfer()
        {
            // Sends the local clip if one plays. Otherwise it sends the clip of an active monitor
            // transfer, unless that is already on the transfer monitor.
            if (!TerminalMonitorTransfer.Enabled)
            {
                return;
            }

            string fileName = PlayingFileName;
            if (!IsPlaying || string.IsNullOrEmpty(fileName))
            {
                // Nothing plays here, so use what the monitor transfer is playing.
                if (!TerminalMonitorTransfer.IsActive)
                {
                    return;
                }

                fileName = MonitorPlayback.ActiveFileName;
                if (string.IsNullOrEmpty(fileName))
                {
                    return;
                }

                // There is no point in copying a playback back onto the monitors it is on already.
                if (MonitorPlayback.ActiveMonitorIndex == Constants.Monitor.TransferIndex)
                {
                    return;
                }
            }

            TerminalMonitorTransfer.RequestPlay(fileName, Constants.Monitor.TransferIndex);
        }

        /// <summary>
        /// Plays a file by name on this machine. If the file is not there yet, it waits instead of
        /// failing.
        /// </summary>
        internal static void ApplyPlayLocally(string fileName)
        {
            Terminal terminal = GetActiveTerminal();
            if (terminal == null)
            {
                return;
            }

            string filePath = FindFilePath(fileName);
            if (string.IsNullOrEmpty(filePath))
            {
                WaitForFile(terminal, fileName);
                return;
            }

            _pendingReceiveFileName = string.Empty;
            _pendingWait.Clear();
            _playingFileName = fileName;
            StartPlaybackLocal(terminal, filePath);
        }

        /// <summary>
        /// Unlike ApplyPlayLocally, it returns false instead of waiting when the file is missing.
        /// Seek and pause are set after StartPlaybackLocal because ConfigureVideoPlayer clears
        /// them. OnVideoPrepared or RefreshPlayback applies them. Speed goes onto the player now,
        /// replacing the 1x set during configuration.
        /// </summary>
        internal static bool ApplyJoinLocally(string fileName, double position, float speed, bool paused)
        {
            Terminal terminal = GetActiveTerminal();
            if (terminal == null)
            {
                return false;
            }

            string filePath = FindFilePath(fileName);
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            _pendingReceiveFileName = string.Empty;
            _pendingWait.Clear();
            _playingFileName = fileName;
            StartPlaybackLocal(terminal, filePath);
            _joinedLate = true;
            _pendingSeekSeconds = position;
            _userPaused = paused;
            SetSpeed(terminal, speed);
            return true;
        }

        /// <summary>
        /// Full local stop. It clears any wait and status, stops playback, forgets the file name
        /// and prunes that file if it was a received clip.
        /// </summary>
        internal static void ApplyStopLocally()
        {
            _pendingReceiveFileName = string.Empty;
            _pendingWait.Clear();
            HidePrepareStatus();
            Terminal terminal = GetActiveTerminal();
            StopPlayback(terminal);
            string previousFileName = _playingFileName;
            _playingFileName = string.Empty;
            if (!string.IsNullOrEmpty(previousFileName))
            {
                CassetteLibrary.PruneReceivedClip(previousFileName);
            }

            // A stopped transfer leaves oversized segment files in the output folder.
            VideoCameraItem.RetrySegmentCleanup();
        }

        /// File this machine is playing.
        internal static string PlayingFileName
        {
            // Empty when nothing has been played or after a stop that cleared it. StopPlayback
            // alone leaves it set.
            get
            {
                return _playingFileName;
            }
        }

        /// If this file is playing here or waiting to join a co-watch.
        internal static bool IsFileInUse(string fileName)
        {
            // Case-insensitive match against four sources: local playback, a pending receive, the
            // monitor's active file and a co-watch prepare. Blank names are never in use.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            return string.Equals(_playingFileName, fileName, StringComparison.OrdinalIgnoreCase) || string.Equals(_pendingReceiveFileName, fileName, StringComparison.OrdinalIgnoreCase) || string.Equals(MonitorPlayback.ActiveFileName, fileName, StringComparison.OrdinalIgnoreCase) || TerminalCoWatch.IsPreparingFile(fileName);
        }

        /// Stopping locally and reporting what was playing.
        internal static string StopForHandoff()
        {
            // Like ApplyStopLocally, but it tells co-watch about the stop and returns the file
            // name without pruning it, so the caller can continue with that file.
            _pendingReceiveFileName = string.Empty;
            _pendingWait.Clear();
            HidePrepareStatus();
            TerminalCoWatch.TrackStop();
            Terminal terminal = GetActiveTerminal();
            StopPlayback(terminal);
            string previous = _playingFileName;
            _playingFileName = string.Empty;
            return previous;
        }

        /// <summary>
        /// True when FindFilePath finds the file, including under its merged name, at some
        /// candidate path.
        /// </summary>
        internal static bool LocalHasFile(string fileName)
        {
            return !string.IsNullOrEmpty(FindFilePath(fileName));
        }

        internal static void ApplyPrepareLocally(string fileName)
        {
            // In co-watch, a running clip stops before preparing the next. The stored status is
            // cleared so the first prepare message always shows, even if its text matches the last
            // one.
            Terminal terminal = GetActiveTerminal();
            if (terminal == null)
            {
                return;
            }

            if (_isPlaying && TerminalCoWatch.Enabled)
            {
                StopPlayback(terminal);
            }

            SetupHandler(terminal);
            // Reset the last status, the status text may not be even changed by second client if waiting and file appears.
            _lastStatusText = string.Empty;
            UpdatePrepareStatus(LocalHasFile(fileName), 0);
        }

        internal static void UpdatePrepareStatus(bool hasFile, int waiting)
        {
            // Builds the message from PrepareText and skips drawing when it equals the last one
            // shown, so repeated progress updates do not rebuild the overlay.
            string statusText = PrepareText.For(hasFile, waiting);
            if (statusText == _lastStatusText)
            {
                return;
            }

            Terminal terminal = GetActiveTerminal();
            if (terminal == null)
            {
                return;
            }

            ShowPrepareStatus(terminal, statusText);
        }

        internal static void ApplyAbortLocally()
        {
            // The overlay is hidden only when nothing is playing. A running clip keeps its screen.
            HidePrepareStatus();
            if (!_isPlaying)
            {
                HideOverlay();
            }
        }

        private static void WaitForFile(Terminal terminal, string fileName)
        {
            // Setting the name makes IsWaitingForFile true, and UpdatePendingReceive then checks
            // for the file's arrival.
            _pendingReceiveFileName = fileName;
            _pendingWait.Start();
            SetupHandler(terminal);
            Plugin.Log.LogDebug("'" + fileName + "' hasnt finished transferring to this machine yet, waiting for it.");
        }

        /// Checking whether a file being waited on has arrived, or there is no longer hope that it will.
        internal static void UpdatePendingReceive(Terminal terminal)
        {
            // Starts playback as soon as the awaited file appears on disk. It gives up when the
            // wait timer reports a stall or that nothing is coming, and logs which one happened.
            // The overlay is then hidden unless something else is playing.
            if (!IsWaitingForFile)
            {
                return;
            }

            string wanted = _pendingReceiveFileName;
            string path = FindFilePath(wanted);
            if (!string.IsNullOrEmpty(path))
            {
                _pendingReceiveFileName = string.Empty;
                _pendingWait.Clear();
                Plugin.Log.LogDebug("'" + wanted + "' finished transferring, starting playback.");
                _playingFileName = wanted;
                StartPlaybackLocal(terminal, path);
                return;
            }

            bool stalled = _pendingWait.IsStalled();
            if (!stalled && !_pendingWait.IsNothingComing())
            {
                return;
            }

            if (stalled)
            {
                Plugin.Log.LogWarning("'" + wanted + "' stopped arriving, so it will not play here.");
            }
            else
            {
                Plugin.Log.LogInfo("'" + wanted + "' is not coming to this machine, so it will not play here.");
            }

            _pendingReceiveFileName = string.Empty;
            _pendingWait.Clear();
            if (!_isPlaying)
            {
                HideOverlay();
            }
        }

        internal static void ApplyTransportLocally(byte kind, float value, float positionSeconds = -1f)
        {
            // Monitor playback takes over every transport command. The sender's position is passed
            // on as is, and a volume change is also stored for later terminal playback.
            if (MonitorPlayback.IsActive)
            {
                MonitorPlayback.SeekTo(positionSeconds);
                switch (kind)
                {
                    case 0:
                        MonitorPlayback.Pause();
                        break;
                    case 1:
                        MonitorPlayback.Resume();
                        break;
                    case 2:
                        MonitorPlayback.SetSpeed(value);
                        break;
                    case 3:
                        _sessionPlaybackVolume = Mathf.Clamp01(value);
                        MonitorPlayback.SetVolume(_sessionPlaybackVolume);
                        break;
                }

                return;
            }

            // With no terminal, only a volume change is kept. Without playback, speed and pause
            // commands are dropped, but volume still applies.
            Terminal terminal = GetActiveTerminal();
            if (terminal == null)
            {
                if (kind == 3)
                {
                    _sessionPlaybackVolume = Mathf.Clamp01(value);
                }

                return;
            }

            if (!_isPlaying && kind != 3)
            {
                return;
            }

            switch (kind)
            {
                // Each command first seeks to the sender's position so machines stay in step. A
                // negative position means "unknown" and SeekTo skips it.
                case 0:
                    SeekTo(terminal, positionSeconds);
                    Pause(terminal);
                    break;
                case 1:
                    SeekTo(terminal, positionSeconds);
                    Resume(terminal);
                    break;
                case 2:
                    SeekTo(terminal, positionSeconds);
                    SetSpeed(terminal, value);
                    break;
                case 3:
                    _sessionPlaybackVolume = Mathf.Clamp01(value);
                    ApplyPlaybackVolume(terminal);
                    break;
            }
        }

        /// <summary>
        /// Seeks now if the player is prepared. Otherwise it stores the position for
        /// OnVideoPrepared or RefreshPlayback, and it ignores negative positions or a missing
        /// player.
        /// </summary>
        private static void SeekTo(Terminal terminal, float positionSeconds)
        {
            if (positionSeconds < 0f || _overlayPlayer == null)
            {
                return;
            }

            if (_overlayPlayer.isPrepared)
            {
                _overlayPlayer.time = positionSeconds;
                _pendingSeekSeconds = -1d;
                return;
            }

            _pendingSeekSeconds = positionSeconds;
        }

        /// <summary>
        /// Position in seconds of whatever is playing: the monitor first, then the overlay player.
        /// It is -1 when the overlay player is not prepared.
        /// </summary>
        private static float CurrentPlaybackSeconds()
        {
            if (MonitorPlayback.IsActive)
            {
                return MonitorPlayback.CurrentSeconds();
            }

            if (_overlayPlayer == null || !_overlayPlayer.isPrepared)
            {
                return -1f;
            }

            return (float)_overlayPlayer.time;
        }

        /// <summary>
        /// Takes the position at the moment of the command, so every receiver seeks to the sender's
        /// point. Without co-watch the command applies locally only.
        /// </summary>
        private static void BroadcastTransport(byte kind, float value)
        {
            float position = CurrentPlaybackSeconds();
            if (TerminalCoWatch.Enabled)
            {
                TerminalCoWatch.RequestTransport(kind, value, position);
                return;
            }

            ApplyTransportLocally(kind, value, position);
        }

        /// Returns the first candidate path of the file that exists on disk.
        private static string FindFilePath(string fileName)
        {
            // The merged name is resolved first. The first candidate path that exists is returned,
            // or null when none does.
            string resolvedName = CassetteLibrary.GetMergedName(fileName);
            IEnumerable<string> candidates = CassetteLibrary.GetCandidatePaths(resolvedName, null);
            foreach (string candidate in candidates)
            {
                if (System.IO.File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// Local path of the file, if it exists.
        internal static string FindLocalPath(string fileName)
        {
            // Exposes FindFilePath, including merged names, to other classes.
            return FindFilePath(fileName);
        }

        private static Terminal GetActiveTerminal()
        {
            // Cached terminal is the safest, a scene FindObjectOfType can miss inactive ones.
            if (_activeTerminal != null)
            {
                // Set by RegisterKeywords and cleared on terminal awake.
                return _activeTerminal;
            }

            return UnityEngine.Object.FindObjectOfType<Terminal>();
        }

        private static void ExecSave()
        {
            // Saves only a finished cassette found in the scene, using its own ID, file,
            // timestamp, duration, value and breakdown, with the time stamped in UTC.
            string typed = ArgAfterVerb();
            if (string.IsNullOrEmpty(typed))
            {
                return;
            }

            string normalized = CassetteIdGenerator.ToMatchKey(typed);
            if (string.IsNullOrEmpty(normalized))
            {
                return;
            }

            CassetteItem cassette = FindWorldCassette(normalized);
            if (cassette == null || cassette.IsEncoding)
            {
                return;
            }

            CassetteLibrary.TrySave(new CassetteLibrary.Entry
            {
                Id = cassette.CassetteId,
                FileName = cassette.FileName,
                Timestamp = cassette.Timestamp,
                Duration = cassette.Duration,
                ScrapValue = cassette.scrapValue,
                Breakdown = cassette.BreakdownRaw,
                SavedAt = DateTime.UtcNow,
            });
            // With KeepUnsavedPerLobby on, the recording is moved out of the unsaved folder. A
            // missing file is logged as a warning and an exception as an error, and the library
            // entry stays either way.
            if (VideoCameraConfig.KeepUnsavedPerLobby.Value && !string.IsNullOrWhiteSpace(cassette.FileName))
            {
                try
                {
                    bool moved = CassetteLibrary.TryMoveToSaved(cassette.FileName);
                    if (!moved)
                    {
                        Plugin.Log.LogWarning("Recording '" + cassette.FileName + "' for cassette '" + cassette.CassetteId + "' was not in 'Unsaved'.");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Failed to save cassette '" + cassette.CassetteId + "': " + ex.Message);
                }
            }

            Plugin.Log.LogInfo(string.Format("Saved cassette '{0}' to library, recording '{1}', worth ${2}.", cassette.CassetteId, cassette.FileName, cassette.scrapValue));
        }

        private static void ExecDelete()
        {
            // Removes the library entry. With KeepUnsavedPerLobby on, it also deletes the
            // recording files, but only when no other library entry still uses that file name.
            string typed = ArgAfterVerb();
            if (string.IsNullOrEmpty(typed))
            {
                return;
            }

            if (!TryGetLibraryEntry(typed, out CassetteLibrary.Entry entry) || entry == null)
            {
                return;
            }

            if (!CassetteLibrary.TryRemove(entry.Id))
            {
                return;
            }

            int removedFiles = 0;
            if (VideoCameraConfig.KeepUnsavedPerLobby.Value && !string.IsNullOrWhiteSpace(entry.FileName) && !CassetteLibrary.HasEntryFor(entry.FileName))
            {
                removedFiles = CassetteLibrary.DeleteRecordingFiles(entry.FileName);
            }

            Plugin.Log.LogInfo("Deleted cassette '" + entry.Id + "' from library." + (removedFiles > 0 ? string.Format(" Removed {0} recording files.", removedFiles) : string.Empty));
        }

        private static void SetSpeed(Terminal terminal, float speed)
        {
            // Clamps to 0.1 to 10. For example, 4 stays 4, 0 becomes 0.1 and 20 becomes 10.
            if (_overlayPlayer == null)
            {
                return;
            }

            _overlayPlayer.playbackSpeed = Mathf.Clamp(speed, 0.1f, 10f);
        }

        private static void Pause(Terminal terminal)
        {
            // The flag is set even without a running player, so RefreshPlayback pauses a clip that
            // starts later.
            _userPaused = true;
            if (_overlayPlayer != null && _overlayPlayer.isPlaying)
            {
                _overlayPlayer.Pause();
            }
        }

        private static void Resume(Terminal terminal)
        {
            // Starts at once only when the player is enabled, prepared and idle. Otherwise
            // clearing the flag lets OnVideoPrepared or RefreshPlayback start it.
            _userPaused = false;
            if (_overlayPlayer != null && _overlayPlayer.enabled && _overlayPlayer.isPrepared && !_overlayPlayer.isPlaying)
            {
                _overlayPlayer.Play();
            }
        }

        /// Broadcasting new playback volume, success/failure either here or in reply describing.
        private static void ExecVolume(Terminal terminal)
        {
            // Invalid or missing values do nothing, and the reply from DescribeVolume explains
            // why. For example, 40 is sent as kind 3 with value 0.4.
            string typed = ArgAfterVerb();
            if (string.IsNullOrEmpty(typed))
            {
                return;
            }

            if (!TryParseVolumePercent(typed, out int pct))
            {
                return;
            }

            BroadcastTransport(3, pct / 100f);
        }

        /// Parsing typed percent, accepting 0-100, optionally with trailing '%'.
        private static bool TryParseVolumePercent(string raw, out int percent)
        {
            // Accepts whole numbers from 0 to 100 with an optional trailing '%'. For example,
            // "40%" gives 40, while "-5", "101" and "40.5" are rejected.
            percent = 0;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            string trimmed = raw.Trim();
            if (trimmed.EndsWith('%'))
            {
                trimmed = trimmed.Substring(0, trimmed.Length - 1);
            }

            if (!int.TryParse(trimmed, out int value))
            {
                return false;
            }

            if (value < 0 || value > 100)
            {
                return false;
            }

            percent = value;
            return true;
        }

        /// <summary>
        /// Clamps to 0 to 1 and pushes the value to the monitor playback and to the terminal's
        /// playback audio. It never creates that audio source.
        /// </summary>
        internal static float Volume
        {
            get
            {
                return _sessionPlaybackVolume;
            }
            set
            {
                _sessionPlaybackVolume = Mathf.Clamp01(value);
                MonitorPlayback.SetVolume(_sessionPlaybackVolume);
                Terminal terminal = GetActiveTerminal();
                AudioSource audio = terminal != null ? FindPlaybackAudio(terminal) : null;
                if (audio != null)
                {
                    audio.volume = _sessionPlaybackVolume;
                }
            }
        }

        /// <summary>
        /// Rounds to a whole percent, so 0.333 shows as 33.
        /// </summary>
        private static int GetVolumePercent()
        {
            return Mathf.RoundToInt(Mathf.Clamp01(_sessionPlaybackVolume) * 100f);
        }

        /// <summary>
        /// Creates the playback audio if needed and applies the stored volume. It does nothing
        /// without a terminal.
        /// </summary>
        private static void ApplyPlaybackVolume(Terminal terminal)
        {
            AudioSource audio = GetPlaybackAudio(terminal);
            if (audio == null)
            {
                return;
            }

            audio.volume = Mathf.Clamp01(_sessionPlaybackVolume);
        }

        /// <summary>
        /// Reuses the cached source only while it is still a child of this terminal. Otherwise it
        /// finds or creates the named host and its AudioSource. Settings are copied from the
        /// terminal's own audio on every call.
        /// </summary>
        private static AudioSource GetPlaybackAudio(Terminal terminal)
        {
            if (terminal == null)
            {
                return null;
            }

            if (_playbackAudioSource != null && _playbackAudioSource.transform.parent == terminal.transform)
            {
                ApplyAudioSettings(_playbackAudioSource, terminal.terminalAudio);
                return _playbackAudioSource;
            }

            Transform host = GetPlaybackHost(terminal, true);
            _playbackAudioSource = host.GetComponent<AudioSource>();
            if (_playbackAudioSource == null)
            {
                _playbackAudioSource = host.gameObject.AddComponent<AudioSource>();
            }

            ApplyAudioSettings(_playbackAudioSource, terminal.terminalAudio);
            return _playbackAudioSource;
        }

        /// <summary>
        /// Looks up the host by name. It creates one only when asked, so lookups without creating
        /// can return null.
        /// </summary>
        private static Transform GetPlaybackHost(Terminal terminal, bool create)
        {
            Transform existing = terminal.transform.Find(AudioName);
            if (existing != null || !create)
            {
                return existing;
            }

            GameObject host = new GameObject(AudioName);
            host.transform.SetParent(terminal.transform, false);
            return host.transform;
        }

        /// <summary>
        /// Read-only counterpart of GetPlaybackAudio. It never creates a host or a source, and it
        /// updates the cache with whatever it finds.
        /// </summary>
        private static AudioSource FindPlaybackAudio(Terminal terminal)
        {
            if (terminal == null)
            {
                return null;
            }

            if (_playbackAudioSource != null && _playbackAudioSource.transform.parent == terminal.transform)
            {
                return _playbackAudioSource;
            }

            Transform host = GetPlaybackHost(terminal, false);
            if (host == null)
            {
                return null;
            }

            _playbackAudioSource = host.GetComponent<AudioSource>();
            return _playbackAudioSource;
        }

        /// <summary>
        /// Sets safe defaults, then copies mixer routing and 3D sound settings from the terminal's
        /// own audio when there is one.
        /// </summary>
        private static void ApplyAudioSettings(AudioSource target, AudioSource template)
        {
            if (target == null)
            {
                return;
            }

            target.playOnAwake = false;
            target.loop = false;
            target.mute = false;
            target.spatialize = false;
            if (template == null)
            {
                return;
            }

            target.outputAudioMixerGroup = template.outputAudioMixerGroup;
            target.priority = template.priority;
            target.panStereo = template.panStereo;
            target.spatialBlend = template.spatialBlend;
            target.reverbZoneMix = template.reverbZoneMix;
            target.dopplerLevel = template.dopplerLevel;
            target.spread = template.spread;
            target.rolloffMode = template.rolloffMode;
            target.minDistance = template.minDistance;
            target.maxDistance = template.maxDistance;
            target.bypassEffects = template.bypassEffects;
            target.bypassListenerEffects = template.bypassListenerEffects;
            target.bypassReverbZones = template.bypassReverbZones;
            // In co-watch the sound is fully 3D with linear rolloff from 1 to the max distance, no
            // doppler and no spread, so loudness falls off with distance from the terminal.
            if (TerminalCoWatch.Enabled)
            {
                target.spatialBlend = 1f;
                target.rolloffMode = AudioRolloffMode.Linear;
                target.minDistance = 1f;
                target.maxDistance = Constants.Terminal.PlaybackAudioMaxDistance;
                target.dopplerLevel = 0f;
                target.spread = 0f;
            }
        }

        /// <summary>
        /// True from StartPlaybackLocal until StopPlayback or the end of the clip. Waiting for a
        /// file does not count as playing.
        /// </summary>
        internal static bool IsPlaying
        {
            get
            {
                return _isPlaying;
            }
        }

        /// <summary>
        /// Adds the playback handler component to the terminal once, and binds it to the terminal
        /// on every call.
        /// </summary>
        private static void SetupHandler(Terminal terminal)
        {
            if (terminal == null)
            {
                return;
            }

            TerminalPlaybackHandler handler = terminal.GetComponent<TerminalPlaybackHandler>();
            if (handler == null)
            {
                handler = terminal.gameObject.AddComponent<TerminalPlaybackHandler>();
            }

            handler.Bind(terminal);
        }

        /// Attaches the playback handler to the active terminal for monitor playback.
        internal static void SetupHandlerForMonitor()
        {
            // Does nothing when no terminal can be found.
            Terminal terminal = GetActiveTerminal();
            if (terminal != null)
            {
                SetupHandler(terminal);
            }
        }

        /// <summary>
        /// True while a file name is being awaited. It is cleared on arrival, give-up, stop or a
        /// new play.
        /// </summary>
        internal static bool IsWaitingForFile
        {
            get
            {
                return _pendingReceiveFileName.Length > 0;
            }
        }

        /// <summary>
        /// Copy of the terminal screen canvas's transform, sorting and shader channels, used to
        /// place the overlay canvas exactly over it.
        /// </summary>
        private struct CanvasPose
        {
            public Transform Parent;

            public Vector2 AnchorMin;

            public Vector2 AnchorMax;

            public Vector2 Pivot;

            public Vector2 SizeDelta;

            public Vector3 Position;

            public Quaternion Rotation;

            public Vector3 Scale;

            public int SortingLayerId;

            public int SortingOrder;

            public AdditionalCanvasShaderChannels ShaderChannels;
        }

    }
}
