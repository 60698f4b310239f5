/*
 * Cycles a holo cassette's shell hue over time while its renderer is visible, redrawing the band
 * through CassetteShellColor.SetBand each frame. Init must run first, because Update does nothing
 * without a renderer.
 */
using UnityEngine;

namespace Operator.Cassette;

internal sealed class CassetteShimmer : MonoBehaviour
{
    private Renderer? _renderer;
    private bool _misprint;
    private float _phase;

    internal void Init(bool misprint, float phase)
    {
        _renderer = GetComponent<Renderer>();
        _misprint = misprint;
        _phase = phase;
        enabled = true;
    }

    private void Update()
    {
        if (_renderer == null || !_renderer.isVisible) return;

        var hue = Mathf.Repeat(_phase + Time.time * Constants.Cassette.HoloShimmerSpeed, 1f);
        var color = Color.HSVToRGB(hue, Constants.Cassette.HoloShimmerSaturation, 1f);
        CassetteShellColor.SetBand(_renderer, CassetteTier.Holo, _misprint, color);
    }
}
