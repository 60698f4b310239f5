// Stand-in for Lethal Company's GameNetworkManager (the game): hosting or joining a host, the connection data and approval, disconnecting, and a plain save file of the ship items' saved values.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public string saveFolder = "Saves";
    public int gameVersionNum = 72;
    public int maxAllowedPlayers = 4;
    public bool isHostingGame;
    public string disconnectionReasonMessage;

    public string SaveFilePath => Path.Combine(saveFolder, currentSaveFileName + ".items.txt");

    public void Awake() => Instance = this;

    // Host-facing: this process hosts the lobby (server and client 0).
    public bool StartHost()
    {
        NetworkManager network = NetworkManager.Singleton;
        SetConnectionDataBeforeConnecting();
        network.NetworkConfig.ConnectionApproval = true;
        network.ConnectionApprovalCallback = ConnectionApproval;
        isHostingGame = network.StartHost();
        return isHostingGame;
    }

    // Client-facing: joins the host at address:port with this game's connection data; refused, the reason is kept for the menu to show.
    public bool JoinLobby(string address, ushort port)
    {
        NetworkManager network = NetworkManager.Singleton;
        network.GetComponent<UnityTransport>().SetConnectionData(address, port);
        SetConnectionDataBeforeConnecting();
        network.OnClientDisconnectCallback -= OnClientDisconnect;
        network.OnClientDisconnectCallback += OnClientDisconnect;
        if (network.StartClient())
        {
            return true;
        }
        disconnectionReasonMessage = network.DisconnectReason;
        return false;
    }

    // A client whose own connection ends (the host left) leaves the lobby.
    void OnClientDisconnect(ulong clientId)
    {
        if (!isHostingGame && clientId == NetworkManager.Singleton.LocalClientId)
        {
            disconnectionReasonMessage = NetworkManager.Singleton.DisconnectReason;
            Disconnect();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetConnectionDataBeforeConnecting()
    {
        // Only the version number is sent here, whereas the game, when it uses Steam, sends the
        // version and the player's Steam ID separated by a comma.
        NetworkManager.Singleton.NetworkConfig.ConnectionData = Encoding.ASCII.GetBytes(gameVersionNum.ToString());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectionApproval(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        if (request.ClientNetworkId == NetworkManager.Singleton.LocalClientId)
        {
            response.Approved = true;
            return;
        }
        string payload = request.Payload != null ? Encoding.ASCII.GetString(request.Payload) : string.Empty;
        string[] parts = payload.Split(',');
        response.Approved = false;
        if (string.IsNullOrEmpty(payload))
        {
            response.Reason = "Unknown; please verify your game files.";
        }
        else if (!int.TryParse(parts[0], out int version) || version != gameVersionNum)
        {
            response.Reason = $"Game version mismatch! Their version: {gameVersionNum}. Your version: {parts[0]}";
        }
        else if (StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase)
        {
            response.Reason = "Game has already started!";
        }
        else if (NetworkManager.Singleton.ConnectedClientsIds.Count >= maxAllowedPlayers)
        {
            response.Reason = "Lobby is full!";
        }
        else
        {
            response.Approved = true;
        }
    }

    /// <summary>
    /// In this stub, disconnecting only shuts down the network manager and clears the hosting flag,
    /// whereas the game's Disconnect also leaves the lobby and loads the main menu.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect()
    {
        if (NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.Shutdown();
        }
        isHostingGame = false;
    }

    // One "name<TAB>saved value<TAB>scrap value" line per item in the ship; the value is GetItemDataToSave's when the kind saves a variable.
    public void SaveGame()
    {
        if (!isHostingGame || StartOfRound.Instance == null)
        {
            return;
        }
        var lines = new List<string>();
        foreach (GrabbableObject item in StartOfRound.Instance.GetShipItems())
        {
            if (item.itemProperties != null && !item.isHeld)
            {
                int data = item.itemProperties.saveItemVariable ? item.GetItemDataToSave() : 0;
                lines.Add(item.itemProperties.itemName + "\t" + data + "\t" + item.scrapValue);
            }
        }
        Directory.CreateDirectory(saveFolder);
        File.WriteAllLines(SaveFilePath, lines);
    }

    public List<(string itemName, int data, int scrapValue)> ReadSavedItems()
    {
        var items = new List<(string, int, int)>();
        if (!File.Exists(SaveFilePath))
        {
            return items;
        }
        foreach (string line in File.ReadAllLines(SaveFilePath))
        {
            string[] parts = line.Split('\t');
            if (parts.Length == 3 && int.TryParse(parts[1], out int data) && int.TryParse(parts[2], out int scrap))
            {
                items.Add((parts[0], data, scrap));
            }
        }
        return items;
    }
}
