using System;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Operator.Recording;

namespace Operator.Cassette;

// The lobby ties event footage to a save file. Without this, each client files the
// footage under its own save name, and clips from that lobby land in a folder the
// host never sees.
internal static class LobbySaveKey
{
	private const string MsgSaveKey = "Op_LobbySave";

	private static bool _registered;
	/// <summary>
	/// Once received, the host's name wins. Until then, and on the host, the local save name made
	/// folder-safe is used.
	/// </summary>
	internal static string Current
		=> _hostSaveName.Length > 0
			? _hostSaveName
			: MakeSafe(GameNetworkManager.Instance.currentSaveFileName ?? string.Empty);
	private static string _hostSaveName = string.Empty;

	internal static void Register()
	{
		NetworkManager nm = NetworkManager.Singleton;
		// The flag stops a second call from registering the handler or the connect callback twice.
		if (nm.CustomMessagingManager == null || _registered) return;

		nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgSaveKey, OnSaveKey);
		if (nm.IsServer)
		{
			nm.OnClientConnectedCallback += SendToClient;
			// A joiner who was admitted after a scene swap can already be in this
			// list, and the connect event would never fire for them again.
			foreach (ulong clientId in nm.ConnectedClientsIds) SendToClient(clientId);
		}
		_registered = true;
		Plugin.Log.LogDebug($"Lobby save key messaging registered, local save is '{Current}'.");
	}

	internal static void Unregister()
	{
		NetworkManager nm = NetworkManager.Singleton;
		// Shutdown can already have torn the messaging manager down by the time the
		// destroy event arrives, and calling through the wrapper then throws.
		if (nm.CustomMessagingManager != null)
		{
			try
			{
				nm.CustomMessagingManager.UnregisterNamedMessageHandler(MsgSaveKey);
			}
			catch { }
		}
		nm.OnClientConnectedCallback -= SendToClient;
		// Cleared so a later lobby does not file under this host's save.
		_hostSaveName = string.Empty;
		_registered = false;
	}

	private static void SendToClient(ulong clientId)
	{
		NetworkManager nm = NetworkManager.Singleton;
		if (!nm.IsServer || nm.CustomMessagingManager == null) return;
		// The host already files under its own save, so no message is sent to it.
		if (clientId == nm.LocalClientId) return;

		string save = MakeSafe(GameNetworkManager.Instance.currentSaveFileName ?? string.Empty);
		if (save.Length == 0) return;

		// Wire format: an int byte count followed by that many UTF-8 bytes. The writer is sized
		// for both.
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(save);
		using FastBufferWriter writer = new(bytes.Length + 4, Allocator.Temp, -1);
		int byteCount = bytes.Length;
		writer.WriteValueSafe(ref byteCount);
		writer.WriteBytesSafe(bytes, bytes.Length);
		nm.CustomMessagingManager.SendNamedMessage(MsgSaveKey, clientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
	}

	private static void OnSaveKey(ulong senderClientId, FastBufferReader reader)
	{
		// Only a client acts on this, and only on a message from the server.
		if (NetworkManager.Singleton.IsServer || senderClientId != NetworkManager.ServerClientId) return;
		try
		{
			reader.ReadValueSafe(out int byteCount);
			// The count is bounded before allocating, so a bad header cannot request a large
			// buffer.
			if (byteCount <= 0 || byteCount > 256) return;

			byte[] bytes = new byte[byteCount];
			reader.ReadBytesSafe(ref bytes, byteCount);
			string saveName = System.Text.Encoding.UTF8.GetString(bytes);
			// The host is trusted, but this string lands in a folder path, so it passes
			// the same guard as a locally picked save.
			if (!IsSafe(saveName))
			{
				Plugin.Log.LogWarning("Refused an unsafe save name from the host.");
				return;
			}
			_hostSaveName = saveName;
			Plugin.Log.LogInfo($"Lobby footage will be filed under the host save '{saveName}'.");
		}
		catch (Exception e)
		{
			Plugin.Log.LogWarning($"Could not read the host save name: {e.Message}");
		}
	}

	// The checks that decide whether a save name becomes a folder. A name like "CON"
	// has to stop here rather than reach the filesystem, where it would fail every write.
	private static bool IsSafe(string name)
	{
		if (string.IsNullOrEmpty(name) || name.Length > Constants.Cassette.MaxSaveNameLength) return false;
		if (char.IsWhiteSpace(name[0])) return false;
		char last = name[name.Length - 1];
		if (last == '.' || char.IsWhiteSpace(last)) return false;
		foreach (char ch in name) if (Blocked(ch)) return false;
		return !IsDevice(name);
	}

	// Turns a local save name into one that can be used as a folder name, or empty
	// when nothing usable is left.
	private static string MakeSafe(string name)
	{
		if (string.IsNullOrEmpty(name)) return string.Empty;
		// A leading space or a trailing dot cannot round-trip through Windows,
		// so they are stripped before the per-character substitution below.
		int start = 0;
		while (start < name.Length && char.IsWhiteSpace(name[start])) start++;
		int end = name.Length;
		// The length cut comes before the trailing trim, so a cut cannot leave a trailing dot or
		// space. "  My Save.  " becomes "My Save".
		if (end - start > Constants.Cassette.MaxSaveNameLength) end = start + Constants.Cassette.MaxSaveNameLength;
		while (end > start && (name[end - 1] == '.' || char.IsWhiteSpace(name[end - 1]))) end--;
		if (end <= start) return string.Empty;

		System.Text.StringBuilder sb = new(end - start);
		for (int i = start; i < end; i++)
		{
			char ch = name[i];
			// A codepoint above U+FFFF arrives as a high/low pair.
			// Taken on its own, each half of the pair passes char.IsSurrogate.
			if (char.IsHighSurrogate(ch) && i + 1 < end && char.IsLowSurrogate(name[i + 1]))
			{
				sb.Append(ch);
				sb.Append(name[i + 1]);
				i++;
				continue;
			}
			// A lone half of a surrogate pair, including one split by the length cut, becomes '_'.
			sb.Append(Blocked(ch) || char.IsSurrogate(ch) ? '_' : ch);
		}
		string safe = sb.ToString();
		// A device name yields empty rather than a substitute.
		return IsDevice(safe) ? string.Empty : safe;
	}

	private static bool Blocked(char c)
	{
		// Control characters below space, plus the characters Windows forbids in file names.
		return c < ' ' || c == '"' || c == '*' || c == '/' || c == ':' || c == '<' || c == '>'
			|| c == '?' || c == '\\' || c == '|';
	}

	private static bool IsDevice(string name)
	{
		// Only the part before the first dot is tested, so "CON.txt" is caught as "CON".
		int dot = name.IndexOf('.');
		return ClipName.IsDeviceName(dot < 0 ? name : name.Substring(0, dot));
	}
}
