/*
 * Answers, through reflection, whether an AudioSource belongs to an optional voice-mimicking mod's
 * audio stream, and whether the camera should hear it. Init runs on the first call and finds the
 * stream type. It then tries each settings type name in turn until one exposes getSettings with a
 * muteVoiceMimic property. A reflection failure in either query clears _streamType, so both answer
 * false from then on.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Operator.Compat;

internal static class MirageCompat
{
    private const string PluginGuid = "qwbarch.Mirage";
    private const string StreamTypeName = "Mirage.Unity.AudioStream+AudioStream";

    /// <summary>
    /// Tried in order; the first name that provides both members is kept.
    /// </summary>
    private static readonly string[] SettingTypeNames = { "Mirage.Domain.Setting", "Mirage.Domain.SettingModule" };

    private static bool _initialized;
    private static Type _streamType;
    private static MethodInfo _getSettings;
    private static PropertyInfo _muteVoiceMimic;

    internal static bool IsStreaming(AudioSource source)
    {
        if (source == null) return false;
        if (!_initialized) Init();
        if (_streamType == null) return false;

        try
        {
            return source.GetComponentInParent(_streamType) != null;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not tell whether mimic is still writing its voice. " + ex.Message);
            _streamType = null;
            return false;
        }
    }

    internal static bool ShouldHearMimic(AudioSource source, bool cameraInside)
    {
        if (source == null) return false;
        if (!_initialized) Init();
        if (_streamType == null) return false;

        try
        {
            if (source.GetComponentInParent(_streamType) == null) return false;

            var mimic = source.GetComponentInParent<EnemyAI>();
            if (mimic == null || mimic.isEnemyDead) return false;
            if (mimic is DressGirlAI) return false;

            var player = GameNetworkManager.Instance.localPlayerController;
            if (player == null) return false;
            // The mimic must be on the opposite side of the inside/outside split from the local
            // player, and on the same side as the camera. For example, mimic inside, player
            // outside and camera inside passes, while camera outside fails.
            if (player.isInsideFactory != mimic.isOutside) return false;
            if (cameraInside == mimic.isOutside) return false;

            return !IsMimicryOff();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not work out whether camera should hear mimic. " + ex.Message);
            _streamType = null;
            return false;
        }
    }

    private static bool IsMimicryOff()
    {
        // Without the setting, the mimic counts as muted, so ShouldHearMimic answers false.
        if (_getSettings == null || _muteVoiceMimic == null) return true;

        var settings = _getSettings.Invoke(null, null);
        if (settings == null) return true;

        // A missing or non-bool value reads as not muted.
        return _muteVoiceMimic.GetValue(settings) is bool muted && muted;
    }

    private static void Init()
    {
        // Marked first, so a missing mod or type is never looked up again.
        _initialized = true;
        if (!SoftDependency.IsLoaded(PluginGuid)) return;

        _streamType = SoftDependency.FindType(PluginGuid, StreamTypeName);
        if (_streamType == null) return;
        Plugin.Log.LogInfo("Mirage found.");

        foreach (var name in SettingTypeNames)
        {
            var settingType = SoftDependency.FindType(PluginGuid, name);
            _getSettings = settingType?.GetMethod("getSettings", BindingFlags.Public | BindingFlags.Static);
            if (_getSettings == null) continue;

            _muteVoiceMimic = _getSettings.ReturnType.GetProperty("muteVoiceMimic");
            if (_muteVoiceMimic != null) return;
            // Cleared so a getSettings without the property is not kept once every name has
            // failed.
            _getSettings = null;
        }

        Plugin.Log.LogWarning("Could not read Mirage mimic voice setting.");
    }
}
