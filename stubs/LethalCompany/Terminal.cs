// Stand-in for Lethal Company's Terminal and its nodes and keywords (the game): typed words parsed into a keyword or a verb's noun node, the node loaded onto the screen and its event run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;

    public CompatibleNoun() { }

    public CompatibleNoun(TerminalKeyword noun, TerminalNode result)
    {
        this.noun = noun;
        this.result = result;
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = string.Empty;
    public bool clearPreviousText;
    public string terminalEvent = string.Empty;
    public Texture displayTexture;
    public bool persistentImage;
    public int itemCost;
    public int buyItemIndex = -1;
    public bool isConfirmationNode;
    public bool overrideOptions;
    public bool acceptAnything;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
    public bool accessTerminalObjects;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
    public List<TerminalNode> specialNodes = new List<TerminalNode>();
    public List<TerminalNode> terminalNodes = new List<TerminalNode>();
}

public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes;
    public TMP_InputField screenText;
    public TextMeshProUGUI topRightText;
    public Canvas terminalUIScreen;
    public RawImage terminalImage;
    public VideoPlayer videoPlayer;
    public AudioSource terminalAudio;
    public Texture displayingPersistentImage;
    public string currentText = string.Empty;
    public int textAdded;
    public TerminalNode currentNode;
    public bool terminalInUse;
    public int groupCredits = 60;
    public Item[] buyableItemsList = new Item[0];
    public List<int> orderedItemsFromTerminal = new List<int>();

    // Shown when the words match nothing.
    public TerminalNode parseErrorNode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (terminalNodes == null)
        {
            terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        currentText = screenText != null ? screenText.text ?? string.Empty : string.Empty;
    }

    public void BeginUsingTerminal()
    {
        terminalInUse = true;
        PlayerControllerLocal(true);
        if (terminalUIScreen != null)
        {
            terminalUIScreen.gameObject.SetActive(true);
        }
        if (terminalNodes.specialNodes.Count > 1)
        {
            LoadNewNode(terminalNodes.specialNodes[1]);
        }
    }

    /// <summary>
    /// The syncTerminalInUse argument is ignored, so nothing is sent to other players and the
    /// terminal screen is left active. The game's own terminal shares its in-use state over the
    /// network.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitTerminal(bool syncTerminalInUse = true)
    {
        terminalInUse = false;
        PlayerControllerLocal(false);
        textAdded = 0;
    }

    // Host-facing: the player types a line at the terminal and presses enter.
    public void TypeAndSubmit(string line)
    {
        if (!terminalInUse)
        {
            BeginUsingTerminal();
        }
        TextChanged(currentText + line);
        OnSubmit();
    }

    public void TextChanged(string newText)
    {
        screenText.text = newText;
        textAdded = Mathf.Max(0, newText.Length - currentText.Length);
    }

    public void OnSubmit()
    {
        if (!terminalInUse || textAdded == 0)
        {
            return;
        }
        TerminalNode node = currentNode != null && currentNode.acceptAnything && currentNode.terminalOptions.Length > 0
            ? currentNode.terminalOptions[0].result
            : ParsePlayerSentence();
        if (node == null && parseErrorNode == null)
        {
            parseErrorNode = ScriptableObject.CreateInstance<TerminalNode>();
            parseErrorNode.displayText = "[There was no action supplied with the word.]\n\n";
        }
        if (node == null)
        {
            node = parseErrorNode;
        }
        if (node.itemCost != 0)
        {
            LoadNewNodeIfAffordable(node);
        }
        else
        {
            LoadNewNode(node);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string text = screenText.text ?? string.Empty;
        string typed = text.Substring(text.Length - Mathf.Clamp(textAdded, 0, text.Length));
        string[] words = new string(typed.Where(c => !char.IsPunctuation(c)).ToArray()).ToLowerInvariant()
            .Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return null;
        }
        if (currentNode != null && currentNode.overrideOptions)
        {
            foreach (string word in words)
            {
                foreach (CompatibleNoun option in currentNode.terminalOptions)
                {
                    if (option != null && option.noun != null && Matches(option.noun.word, word))
                    {
                        return option.result;
                    }
                }
            }
            return null;
        }
        TerminalKeyword keyword = ParseWord(words[0]);
        if (keyword == null)
        {
            return null;
        }
        if (keyword.isVerb)
        {
            TerminalKeyword noun = words.Length > 1 ? ParseWord(words[1]) : null;
            TerminalNode result = noun != null ? NounResult(keyword, noun) : null;
            return result != null ? result : keyword.specialKeywordResult;
        }
        if (keyword.specialKeywordResult == null && keyword.defaultVerb != null)
        {
            return NounResult(keyword.defaultVerb, keyword);
        }
        return keyword.specialKeywordResult;
    }

    // A keyword by its word: the exact word first, then the first keyword it starts (three letters or more).
    public TerminalKeyword ParseWord(string playerWord)
    {
        TerminalKeyword[] keywords = terminalNodes.allKeywords;
        foreach (TerminalKeyword keyword in keywords)
        {
            if (keyword != null && string.Equals(keyword.word, playerWord, StringComparison.OrdinalIgnoreCase))
            {
                return keyword;
            }
        }
        if (playerWord.Length < 3)
        {
            return null;
        }
        foreach (TerminalKeyword keyword in keywords)
        {
            if (keyword != null && keyword.word != null && keyword.word.StartsWith(playerWord, StringComparison.OrdinalIgnoreCase))
            {
                return keyword;
            }
        }
        return null;
    }

    private static bool Matches(string keywordWord, string playerWord)
    {
        return keywordWord != null && (string.Equals(keywordWord, playerWord, StringComparison.OrdinalIgnoreCase)
            || playerWord.Length >= 3 && keywordWord.StartsWith(playerWord, StringComparison.OrdinalIgnoreCase));
    }

    private static TerminalNode NounResult(TerminalKeyword verb, TerminalKeyword noun)
    {
        foreach (CompatibleNoun compatible in verb.compatibleNouns ?? new CompatibleNoun[0])
        {
            if (compatible != null && compatible.noun == noun)
            {
                return compatible.result;
            }
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        RunTerminalEvents(node);
        string text = node.clearPreviousText
            ? "\n\n\n" + node.displayText
            : "\n\n" + screenText.text + "\n\n" + node.displayText;
        if (!node.clearPreviousText && text.Length > 250)
        {
            text = text.Substring(text.Length - 250);
        }
        text = text.Replace("[playerCredits]", "$" + groupCredits);
        screenText.text = text;
        currentText = text;
        textAdded = 0;
        LoadTerminalImage(node);
        currentNode = node;
    }

    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        if (node.itemCost > groupCredits && !node.isConfirmationNode)
        {
            LoadNewNode(terminalNodes.specialNodes.Count > 2 ? terminalNodes.specialNodes[2] : parseErrorNode);
            return;
        }
        if (!node.isConfirmationNode && node.buyItemIndex >= 0)
        {
            groupCredits -= node.itemCost;
            orderedItemsFromTerminal.Add(node.buyItemIndex);
        }
        LoadNewNode(node);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunTerminalEvents(TerminalNode node)
    {
        // The game's own events (credits, cameras, doors) are not stood in for; patches act on the rest.
        if (string.IsNullOrWhiteSpace(node.terminalEvent))
        {
            return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadTerminalImage(TerminalNode node)
    {
        if (node.displayTexture != null)
        {
            if (videoPlayer != null)
            {
                videoPlayer.enabled = false;
            }
            displayingPersistentImage = node.persistentImage ? node.displayTexture : null;
            if (terminalImage != null)
            {
                terminalImage.texture = node.displayTexture;
                terminalImage.enabled = true;
            }
        }
        else if (!node.persistentImage)
        {
            if (videoPlayer != null && videoPlayer.enabled)
            {
                videoPlayer.enabled = false;
            }
            if (terminalImage != null)
            {
                terminalImage.enabled = false;
            }
            displayingPersistentImage = null;
        }
    }

    private static void PlayerControllerLocal(bool inTerminal)
    {
        GameNetcodeStuff.PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player != null)
        {
            player.inTerminalMenu = inTerminal;
        }
    }
}
