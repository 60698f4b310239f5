// Stand-in for Lethal Company's TimeOfDay, WeatherEffect and meteor showers (the game): the day clock, the weather effects of the level and the profit quota.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

[Serializable]
public class WeatherEffect
{
    public string name;
    public GameObject effectObject;
    public GameObject effectPermanentObject;
    public bool lerpPosition = true;
    public bool effectEnabled;
}

[Serializable]
public class Meteor
{
    public GameObject meteorObject;
    public GameObject distantSprite;
}

public class MeteorShowers : MonoBehaviour
{
    public List<Meteor> meteors = new List<Meteor>();
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;

    public SelectableLevel currentLevel;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public WeatherEffect[] effects = new WeatherEffect[0];
    public MeteorShowers MeteorWeather;
    public Light sunDirect;
    public Light sunIndirect;

    public bool currentDayTimeStarted;
    public float currentDayTime;
    public float normalizedTimeOfDay;
    public float lengthOfHours = 100f;
    public int numberOfHours = 18;
    public float totalTime = 1800f;
    public float globalTimeSpeedMultiplier = 1f;
    public bool shipLeavingAlertCalled;

    public int profitQuota = 130;
    public int quotaFulfilled;
    public int timesFulfilledQuota;
    public int daysUntilDeadline = 3;
    public float timeUntilDeadline;
    public float quotaBaseIncrease = 200f;
    public float quotaIncreaseSteepness = 16f;

    public void Awake()
    {
        Instance = this;
        totalTime = lengthOfHours * numberOfHours;
    }

    public void Update()
    {
        if (currentDayTimeStarted)
        {
            currentDayTime = Mathf.Clamp(currentDayTime + Time.deltaTime * globalTimeSpeedMultiplier, 0f, totalTime);
            normalizedTimeOfDay = currentDayTime / totalTime;
        }
        Transform player = GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null
            ? GameNetworkManager.Instance.localPlayerController.transform
            : null;
        foreach (WeatherEffect effect in effects)
        {
            if (effect == null || effect.effectObject == null)
            {
                continue;
            }
            if (effect.effectObject.activeSelf != effect.effectEnabled)
            {
                effect.effectObject.SetActive(effect.effectEnabled);
            }
            if (effect.effectEnabled && effect.lerpPosition && player != null)
            {
                effect.effectObject.transform.position = player.position;
            }
        }
    }

    // The weather of the day: its effect (and permanent object) on, the others off.
    public void SetWeatherEffects(LevelWeatherType weather)
    {
        currentLevelWeather = weather;
        for (int i = 0; i < effects.Length; i++)
        {
            if (effects[i] == null)
            {
                continue;
            }
            effects[i].effectEnabled = i == (int)weather;
            if (effects[i].effectPermanentObject != null)
            {
                effects[i].effectPermanentObject.SetActive(i == (int)weather);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNewProfitQuota()
    {
        if (!IsServer)
        {
            return;
        }
        timesFulfilledQuota++;
        int overtime = quotaFulfilled - profitQuota;
        // This stub has no random factor in the increase. The game multiplies it by a random
        // amount, so quotas here always rise the same way. For example, with the default values
        // the first fulfilment gives 1 + 1 × (1/16) = 1.0625. That adds 200 × 1.0625 = 212.5, so
        // the quota goes from 130 to 342.
        float increase = Mathf.Clamp(1f + timesFulfilledQuota * (timesFulfilledQuota / quotaIncreaseSteepness), 0f, 10000f);
        profitQuota = (int)Mathf.Clamp(profitQuota + quotaBaseIncrease * increase, 0f, 1E+08f);
        quotaFulfilled = 0;
        daysUntilDeadline = 3;
        timeUntilDeadline = totalTime * 4f;
        if (overtime > 0 && FindObjectOfType<Terminal>() is Terminal terminal)
        {
            terminal.groupCredits += overtime / 5 + 15;
        }
    }
}
