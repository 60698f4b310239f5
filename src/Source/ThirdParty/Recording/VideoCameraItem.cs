using System;
using BepInEx.Bootstrap;
using Dissonance;
using GameNetcodeStuff;
using Operator.Recording;
using Operator.Recording.Voice;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Operator;

internal sealed partial class VideoCameraItem : GrabbableObject {
    // True when the line from the camera to any sample point on its view plane at the given depth is blocked.
    private static bool HitsNearPlane(Camera active, float depth, int mask) {
        active.transform.GetPositionAndRotation(out var origin, out var rotation);

        // Half the vertical FOV gives the half-height of the view at this depth, so a point of ±1
        // reaches the edge of the view. For example, FOV 60 at depth 0.2 gives tan 30° × 0.2 ≈
        // 0.115.
        var planeHeight = Mathf.Tan(active.fieldOfView * (0.5f * Mathf.Deg2Rad)) * depth;
        var planeWidth = planeHeight * active.aspect;

        foreach (var point in _nearPlanePoints) {
            // The offset is camera-local (z is forward), and the rotation turns it into world
            // space, so the samples follow the camera's orientation.
            var target = origin + (rotation * new Vector3(point.x * planeWidth, point.y * planeHeight, depth));
            // This returns at the first blocked line, so the order of _nearPlanePoints affects
            // only the cost, not the result.
            if (IsLineBlocked(origin, target, mask)) {
                return true;
            }
        }

        return false;
    }

    // Draws the wall-blocking effect over the feed in the configured style; t is the effect strength (0-1).
    internal void DrawOcclusionOverlay(float t) {
        if (_feedTexture == null) {
            return;
        }

        // The material is built lazily. If it is still null, the warning is logged only once per
        // instance.
        CreateOcclusionMaterial();
        if (_occlusionOverlayMaterial == null) {
            if (!_occlusionMaterialMissLogged) {
                _occlusionMaterialMissLogged = true;
                Plugin.Log.LogWarning($"Wall blocking overlay has no material.");
            }
            return;
        }

        // This check comes after the material check, so a missing shader is reported even while
        // the effect strength is zero.
        if (t <= 0.001f) {
            return;
        }


        switch (VideoCameraConfig.OcclusionStyle.Value) {
            case OcclusionEffectStyle.PlainBlackFade:
                DrawPlainBlackFade(t);
                break;
            case OcclusionEffectStyle.VignetteClosing:
                DrawVignetteClosing(t);
                break;
            case OcclusionEffectStyle.VignetteSmear:
                DrawVignetteSmear(t);
                break;
            // An unrecognised style draws nothing.
            default:
                break;
        }
    }


    // Downsample blur of the composited feed, only past half strength
    private void ApplyProximityBlur(float t) {
        if (t <= 0.5f) {
            return;
        }

        CreateBlurTextures();
        if (_occlusionBlurTempA == null) {
            return;
        }

        // half-res downsample: cheap blur
        Graphics.Blit(_feedTexture, _occlusionBlurTempA);
        // for t > 0.75: extra round trip through the quarter-res texture so blur gets stronger
        if (t > 0.75f && _occlusionBlurTempB != null) {
            // Going down to quarter resolution and back up discards more detail than the
            // half-resolution pass alone.
            Graphics.Blit(_occlusionBlurTempA, _occlusionBlurTempB);
            Graphics.Blit(_occlusionBlurTempB, _occlusionBlurTempA);
        }

        // The bilinear upsample back to full size is what produces the blur. It overwrites the
        // feed.
        Graphics.Blit(_occlusionBlurTempA, _feedTexture);
    }

    // PLAIN! Black fade only: no smear, no vignette, no blur.
    private void DrawPlainBlackFade(float t) {
        CreateBlackTexture();
        // The material colour tints the 1x1 source, so its alpha t sets how much black covers the
        // feed.
        _occlusionOverlayMaterial!.color = new Color(0f, 0f, 0f, t);
        Graphics.Blit(_occlusionBlackTexture, _feedTexture, _occlusionOverlayMaterial!);
    }

    // Vignette closing: blur, then the vignette gradient on top, then black fills in.
    private void DrawVignetteClosing(float t) {
        CreateVignetteTexture();
        if (_occlusionVignetteTexture == null) {
            return;
        }

        CreateBlackTexture();
        // The blur runs before the vignette and the black, so those overlays land sharp on top of
        // the softened image.
        ApplyProximityBlur(t);

        _occlusionOverlayMaterial!.color = new Color(0f, 0f, 0f, t);
        // The black tint keeps only the vignette's alpha, scaled by t, as the darkening.
        Graphics.Blit(_occlusionVignetteTexture, _feedTexture, _occlusionOverlayMaterial);

        // FILL IN BLACK (starts once t passes 0.375)
        var blackAlpha = Mathf.Clamp01((t * 1.6f) - 0.6f);
        // For example, t = 0.5 gives 1.6 × 0.5 − 0.6 = 0.2 black, and t = 1 gives full black.
        if (blackAlpha > 0f) {
            _occlusionOverlayMaterial!.color = new Color(0f, 0f, 0f, blackAlpha);
            Graphics.Blit(_occlusionBlackTexture, _feedTexture, _occlusionOverlayMaterial);
        }
    }

    // Relative motion smear + progressive blur: the change in camera bob since the last frame
    // smears the feed in that direction before the vignette and black fill go on top.
    private void DrawVignetteSmear(float t) {
        CreateVignetteTexture();
        if (_occlusionVignetteTexture == null) {
            return;
        }

        CreateBlackTexture();
        CreateBlurTextures();
        // The blur targets are created here as well as inside ApplyProximityBlur, because the
        // smear below uses _occlusionBlurTempA even when t is 0.5 or less and the blur returns
        // before creating them.
        ApplyProximityBlur(t);

        // bobbling - motion: differences between bob euler components this frame and last frame mark displacement,
        // turned into a screen space smear vector
        var deltaPitch = _bobPitch - _lastBobPitch;
        var deltaRoll = _bobRoll - _lastBobRoll;
        // Roll drives the horizontal part of the smear and pitch the vertical part.
        var smearVector = new Vector2(deltaRoll, deltaPitch);
        var magnitude = smearVector.magnitude;
        // ignore noise, keep max smearing
        var smearation = Mathf.Clamp(magnitude * 0.05f * t, 0f, 0.015f);
        // directional smear both ways: two offset blits.
        if (magnitude > 0.0001f && smearation > 0.0001f && _occlusionBlurTempA != null) {
            // This normalises to a unit direction and then scales to the clamped length. For
            // example, a delta magnitude of 0.2 at t = 1 gives 0.01, and the cap is 0.015 in UV
            // units.
            smearVector = (smearVector / magnitude) * smearation;
            // The two ghosts go in opposite directions at 0.35 alpha each. The second one samples
            // a feed that already carries the first ghost.
            DoOffsetSelfBlit(_occlusionBlurTempA, smearVector, 0.35f);
            DoOffsetSelfBlit(_occlusionBlurTempA, -smearVector, 0.35f);
        }

        // gradient applications
        _occlusionOverlayMaterial!.color = new Color(0f, 0f, 0f, t);
        _occlusionOverlayMaterial.mainTextureOffset = Vector2.zero;
        Graphics.Blit(_occlusionVignetteTexture, _feedTexture, _occlusionOverlayMaterial);

        // FILL IN BLACK
        var blackAlpha = Mathf.Clamp01((t * 1.6f) - 0.6f);
        if (blackAlpha > 0f) {
            _occlusionOverlayMaterial!.color = new Color(0f, 0f, 0f, blackAlpha);
            Graphics.Blit(_occlusionBlackTexture, _feedTexture, _occlusionOverlayMaterial);
        }

        // The last bob values are stored only on frames that reach this point. After an early
        // return, or while another style is selected, the next delta spans every frame since the
        // last store.
        _lastBobPitch = _bobPitch;
        _lastBobRoll = _bobRoll;
    }

    // Offset-then-blend of _feedTexture on itself. copies into intermediate RT
    // the source is just scratch
    private void DoOffsetSelfBlit(RenderTexture scratch, Vector2 uvOffset, float alpha) {
        // render current blurred feed into the scratch RT
        Graphics.Blit(_feedTexture, scratch);
        // sample it offset by `uvOffset`, alpha-blending over the feed -
        // this leaves a ghost of the frame in the smear direction.
        _occlusionOverlayMaterial!.color = new Color(1f, 1f, 1f, alpha);
        _occlusionOverlayMaterial.mainTextureOffset = uvOffset;
        // The white tint leaves the colours as they are; only the alpha sets the ghost strength.
        Graphics.Blit(scratch, _feedTexture, _occlusionOverlayMaterial);
        // (reset offset so the next blit isn't offset too)
        _occlusionOverlayMaterial.mainTextureOffset = Vector2.zero;
    }

    private void CreateOcclusionMaterial() {
        if (_occlusionOverlayMaterial != null) {
            return;
        }

        // If neither shader exists the material stays null, and both lookups run again on every
        // call.
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
        if (shader == null) {
            return;
        }

        _occlusionOverlayMaterial = new Material(shader) { name = "VideoCamOcclusionOverlay" };
    }

    // 1x1 black texture.
    private void CreateBlackTexture() {
        if (_occlusionBlackTexture == null) {
            _occlusionBlackTexture = MakeSolidColorTexture(Color.black, "VideoCamOcclBlack");
        }
    }


    private void CreateVignetteTexture() {
        if (_occlusionVignetteTexture != null) {
            return;
        }

        // The asset is optional. While it is null the load is retried on each call, and the
        // vignette styles draw nothing.
        _occlusionVignetteTexture = AssetsLoader.LoadOptionalAsset<Texture2D>(Constants.Visual.OcclusionVignetteAsset);
    }

    // half-res and quarter-res blur targets, reused across frames
    private void CreateBlurTextures() {
        if (_feedTexture == null) {
            return;
        }

        if (_occlusionBlurTempA == null) {
            // Sizes are fixed at first creation and kept at least 2 px. For example, a 640x360
            // feed gives 320x180 and 160x90.
            var w = Mathf.Max(2, _feedTexture.width / 2);
            var h = Mathf.Max(2, _feedTexture.height / 2);
            _occlusionBlurTempA = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = "VideoCamOcclBlurA" };
            _occlusionBlurTempA.filterMode = FilterMode.Bilinear;
            _occlusionBlurTempA.Create();
        }

        if (_occlusionBlurTempB == null) {
            var w = Mathf.Max(2, _feedTexture.width / 4);
            var h = Mathf.Max(2, _feedTexture.height / 4);
            _occlusionBlurTempB = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = "VideoCamOcclBlurB" };
            _occlusionBlurTempB.filterMode = FilterMode.Bilinear;
            _occlusionBlurTempB.Create();
        }
    }

    // 1x1 RGBA texture filled with one color (point-sampled, repeat wrap)
    private static Texture2D MakeSolidColorTexture(Color color, string name) {
        var tex = new Texture2D(1, 1, TextureFormat.RGBA32, mipChain: false, linear: false) { name = name };
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Point;
        tex.SetPixel(0, 0, color);
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return tex;
    }

    // glyph atlas - one 6px cell per glyph
    private static void CreateOsdAtlas() {
        if (_osdAtlas != null) {
            return;
        }
        _osdAtlas = AssetsLoader.LoadOptionalAsset<Texture2D>(Constants.Visual.OsdFontAsset);
        // The width stays 0 when the atlas is missing. DrawFeedOsd returns on a null atlas, so the
        // divisions by _osdAtlasW only run once an atlas is loaded.
        _osdAtlasW = _osdAtlas != null ? _osdAtlas.width : 0f;
    }

    // halves brightness and dims alpha for the overlay look
    private static Color OsdTint(Color c) {
        return new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, c.a * Constants.Osd.Alpha * 0.5f);
    }

    // Osd is gotta get drawn in GL-pixel coords matching the render texture res, so the same call looks right at any scale
    private void OsdGlyph(char c, float x, float y, float s, Color tinted) {
        var u = char.ToUpperInvariant(c);
        // Matching is on upper case, and any character not in OsdGlyphOrder draws as its last
        // glyph.
        var idx = OsdGlyphOrder.IndexOf(u);
        if (idx < 0) {
            idx = OsdGlyphOrder.Length - 1;
        }

        // Cells are 6 px apart and 5 px are sampled, so neighbouring glyphs don't bleed in. For
        // example, index 3 samples from 18/atlasW with a width of 5/atlasW.
        var u0 = idx * 6f / _osdAtlasW;
        var src = new Rect(u0, 0f, 5f / _osdAtlasW, 0.875f);
        var dest = new Rect(x, y, 5f * s, 7f * s);
        if (Constants.Osd.FlipVertical) {
            // When flipping, dest y is measured from the bottom of the target, and the negative
            // height reverses the source rows.
            dest.y = _osdTargetH - y - dest.height;
            src.y = 0.875f;
            src.height = -0.875f;
        }
        Graphics.DrawTexture(dest, _osdAtlas, src, 0, 0, 0, 0, tinted);
    }

    private void OsdText(string text, float x, float y, float s, Color color) {
        var tinted = OsdTint(color);
        for (int i = 0; i < text.Length; i++) {
            // Each character advances 6 units: 5 for the glyph and 1 for spacing.
            OsdGlyph(text[i], x + i * 6f * s, y, s, tinted);
        }
    }

    // pixel width of Osd text at scale s (the 1px tracking after each glyph excepted)
    private static float OsdTextWidth(string text, float s) {
        // For example, "REC" at s = 2 is (18 − 1) × 2 = 34 px.
        return text.Length <= 0 ? 0f : (text.Length * 6f - 1f) * s;
    }

    // A plain solid rectangle: samples the atlas's solid area past the glyphs
    private void OsdRect(float x, float y, float w, float h, Color color) {
        // The sample starts past the last glyph cell and stays inset from the edges of the solid
        // area.
        var u0 = (OsdGlyphOrder.Length * 6f + 1.5f) / _osdAtlasW;
        var src = new Rect(u0, 0.25f, 3f / _osdAtlasW, 0.5f);
        var dest = new Rect(x, y, w, h);
        if (Constants.Osd.FlipVertical) {
            dest.y = _osdTargetH - y - h;
        }
        Graphics.DrawTexture(dest, _osdAtlas, src, 0, 0, 0, 0, OsdTint(color));
    }

    // tiny filled disks from plain boxes (KISS - no texture slices)
    private void OsdDot(float x, float y, float d, Color color) {
        OsdRect(x + d * 0.25f, y, d * 0.5f, d, color);
        OsdRect(x, y + d * 0.25f, d, d * 0.5f, color);
        OsdRect(x + d * 0.125f, y + d * 0.125f, d * 0.75f, d * 0.75f, color);
    }

    // viewfinder "brackets": 4 right angles at the corners
    private void OsdCornerBrackets(float w, float h, float inset, float len, float thick, Color color) {
        // Each corner is two rectangles that share the corner point.
        OsdRect(inset, inset, len, thick, color);
        OsdRect(inset, inset, thick, len, color);
        OsdRect(w - inset - len, inset, len, thick, color);
        OsdRect(w - inset - thick, inset, thick, len, color);
        OsdRect(inset, h - inset - thick, len, thick, color);
        OsdRect(inset, h - inset - len, thick, len, color);
        OsdRect(w - inset - len, h - inset - thick, len, thick, color);
        OsdRect(w - inset - thick, h - inset - len, thick, len, color);
    }

    // lil rectangular battery icon
    // x,y = top-left of the outline
    // charge: 0-1, fill width
    // fill turns red at 20% charge or less
    private void OsdBattery(float x, float y, float s, float charge, Color outline) {
        float bw = 16f * s;
        float bh = 8f * s;
        float t = 1f * s;

        OsdRect(x, y, bw, t, outline);
        OsdRect(x, y + bh - t, bw, t, outline);
        OsdRect(x, y, t, bh, outline);
        OsdRect(x + bw - t, y, t, bh, outline);
        // The nub sits outside the body and spans the middle 40% of its height.
        OsdRect(x + bw, y + bh * 0.3f, 1.5f * s, bh * 0.4f, outline);

        // Exactly 0.2 charge already shows red.
        Color fill = charge > 0.2f ? Constants.Osd.BatteryFill : Constants.Osd.Red;
        // The fill is inset by 2 units per side. For example, s = 1 and charge 0.5 gives (16 − 4)
        // × 0.5 = 6 px. A fill under 0.5 px is not drawn.
        var inner = (bw - 4f * s) * Mathf.Clamp01(charge);
        if (inner > 0.5f) {
            OsdRect(x + 2f * s, y + 2f * s, inner, bh - 4f * s, fill);
        }
    }

    // a capture peak to a 0-1 VU level off a 40 dB span, so it reads full-scale at 0 dB and empty at -40 dB
    private static float MeterLevel(float peak) {
        // This keeps zero and negative peaks out of Log10. Peaks above 1 clamp to full.
        if (peak <= 0.0001f) {
            return 0f;
        }
        // For example, a peak of 0.1 is −20 dB, which is half of the 40 dB span and gives 0.5.
        var db = 20f * Mathf.Log10(peak);
        return Mathf.Clamp01(1f + (db / Constants.Osd.MeterFloor));
    }


    // VU meter: a label then 11 discrete bars filled up to the level
    private void OsdMeter(string label, float level, float x, float y, float s) {
        OsdText(label, x, y, s, Constants.Osd.White);
        float bx = x + OsdTextWidth(label, s) + 3f * s;
        float by = y + 1.5f * s;
        float bh = 4f * s;
        const int bars = 11;
        float barWidth = 2f * s;
        float barGap = 1f * s;
        // For example, level 0.3 gives 3.3 bars, which rounds to 3 lit.
        int lit = Mathf.RoundToInt(Mathf.Clamp01(level) * bars);
        for (int i = 0; i < bars; i++) {
            OsdRect(bx + i * (barWidth + barGap), by, barWidth, bh, i < lit
                ? Constants.Osd.MeterFill
                : Constants.Osd.TrackBack);
        }
    }

    // the tape glyph: a cassette outline with two square hubs
    private void OsdCassette(float x, float y, float s, Color color) {
        float bw = 12f * s;
        float bh = 7f * s;
        float t = 1f * s;
        // outline
        OsdRect(x, y, bw, t, color);
        OsdRect(x, y + bh - t, bw, t, color);
        OsdRect(x, y, t, bh, color);
        OsdRect(x + bw - t, y, t, bh, color);
        // hubs
        OsdRect(x + 3f * s, y + 2.5f * s, 2f * s, 2f * s, color);
        OsdRect(x + 7f * s, y + 2.5f * s, 2f * s, 2f * s, color);
    }

    private void OsdNightshot(float x, float y, float s) {
        if (_nvAmount <= 0.5f) {
            return;
        }
        OsdText("NIGHTSHOT", x, y, s, Constants.Osd.NightshotGreen);
    }

    // minutes left while recording or paused, otherwise blank tapes left; right-aligned to xRight
    private void OsdTapeInfo(float xRight, float y, float s, bool recOrPaused, double recSeconds, bool blinkOn) {
        string label;
        Color c; // text color
        bool showsTapeIcon = true;

        if (recOrPaused) {
            var maxMinutes = VideoCameraConfig.MaxMinutes.Value;
            // Minutes are rounded up. For example, 10 max minutes with 541 s recorded leaves 59 s
            // and shows 1MIN. The count never goes below 0.
            int minutes = Mathf.Max(0, Mathf.CeilToInt((float)(maxMinutes * 60d - recSeconds) / 60f));
            label = $"{minutes}MIN";
            c = minutes <= Constants.Osd.TapeLowMinutes ? Constants.Osd.Red : Constants.Osd.White;
        } else {
            var blanks = _blanksRemaining.Value;
            if (blanks <= 0) {
                // With no blanks left, TAPE END blinks and the cassette icon is dropped.
                if (!blinkOn) {
                    return;
                }
                label = "TAPE END";
                c = Constants.Osd.Red;
                showsTapeIcon = false;
            } else {
                label = $"X{blanks}";
                c = Constants.Osd.White;
            }
        }
        float iconWidth = showsTapeIcon ? 12f * s + 3f * s : 0f;
        float x = xRight - OsdTextWidth(label, s) - iconWidth;
        if (showsTapeIcon) {
            OsdCassette(x, y, s, c);
        }
        OsdText(label, x + iconWidth, y, s, c);
    }

    // zoom readout: W <slider> T and the zoom ratio after it
    private void OsdZoomBar(float w, float s, float y) {
        // This keeps max at least min + 1, so InverseLerp never gets a zero span.
        var max = Mathf.Max(VideoCameraConfig.MaxFov.Value, VideoCameraConfig.MinFov.Value + 1f);
        var min = VideoCameraConfig.MinFov.Value;
        // Lerping from max to min puts the slider at 0 at the widest view (W) and 1 at the
        // narrowest (T).
        var slab = Mathf.InverseLerp(max, min, _currentFov);
        // For example, max 60 and current 30 gives X2.0. The FOV floor of 1 keeps the division
        // away from zero.
        float ratio = Mathf.Max(1f, max / Mathf.Max(1f, _currentFov));
        string zoomText = string.Format("X{0:0.0}", ratio);

        float barWidth = 40f * s;
        float total = OsdTextWidth("W", s) + 4f * s + barWidth + 4f * s + OsdTextWidth("T", s) + 6f * s
            + OsdTextWidth(zoomText, s);
        float x = (w - total) * 0.5f;

        OsdText("W", x, y, s, Constants.Osd.White);
        x += OsdTextWidth("W", s) + 4f * s;
        OsdRect(x, y + 2.5f * s, barWidth, 2f * s, Constants.Osd.TrackBack);
        OsdRect(x + slab * (barWidth - 2f * s), y, 2f * s, 7f * s, Constants.Osd.White);
        x += barWidth + 4f * s;

        OsdText("T", x, y, s, Constants.Osd.White);
        x += OsdTextWidth("T", s) + 6f * s;
        OsdText(zoomText, x, y, s, Constants.Osd.White);
    }

    private void OsdAfReticle(float w, float h, float s) {
        CameraFocusMode mode = VideoCameraConfig.FocusMode.Value;
        if (mode == CameraFocusMode.Off) {
            return;
        }

        bool manual = mode == CameraFocusMode.Manual;
        float now = Time.unscaledTime;
        // Sharp-hold: over 4% blur goes soft at once; under 2% blur must hold for a quarter second
        // before it counts as sharp again
        if (_afBlur > Constants.Osd.AfReticleThreshold) {
            _afSoft = true;
            _afSharpSince = -1f;
        } else if (_afBlur < Constants.Osd.AfReticleRelease) {
            if (_afSharpSince < 0f) {
                _afSharpSince = now;
            }
            if (now - _afSharpSince >= Constants.Osd.AfReticleHold) {
                _afSoft = false;
            }
        } else {
            _afSharpSince = -1f;
        }

        // auto mode only shows the reticle while hunting
        if (!manual && !_afSoft) {
            return;
        }
        // Only manual focus can show the locked green state.
        bool locked = manual && !_afSoft;
        float cx = w * 0.5f;
        float cy = h * 0.5f;
        float half = Constants.Osd.AfReticleHalf * s;
        float leg = 5f * s;
        float t = 1f * s;

        Color c = locked ? Constants.Osd.FocusGreen : Constants.Osd.White;
        OsdRect(cx - half, cy - half, leg, t, c);
        OsdRect(cx - half, cy - half, t, leg, c);
        OsdRect(cx + half - leg, cy - half, leg, t, c);
        OsdRect(cx + half - t, cy - half, t, leg, c);
        OsdRect(cx - half, cy + half - t, leg, t, c);
        OsdRect(cx - half, cy + half - leg, t, leg, c);
        OsdRect(cx + half - leg, cy + half - t, leg, t, c);
        OsdRect(cx + half - t, cy + half - leg, t, leg, c);
        // centre dot: shown in auto, and in manual once locked
        if (!manual || locked) {
            OsdRect(cx - 1f * s, cy - 1f * s, 2f * s, 2f * s, c);
        }
    }

    // low battery notice: a blinking battery outline with a caption under it
    private void OsdLowBattery(float w, float h, float s, float charge, bool blinkOn) {
        if (charge > Constants.Osd.LowBatteryLevel) {
            return;
        }
        if (!blinkOn) {
            return;
        }

        // The icon is drawn at twice the text scale. At s = 1 it is 35 px wide and the group is 26
        // px high.
        float icon = 2f * s;
        float iconW = 16f * icon + 1.5f * icon; // battery body + nub
        float iconX = (w - iconW) * 0.5f;
        float gap = 8f * icon + 3f * s; // battery height + caption gap
        float groupH = gap + 7f * s; // + caption line cap
        float iconY = (h - groupH) * 0.5f;

        OsdBattery(iconX, iconY, icon, charge, Constants.Osd.White);
        string cap = "LOW BATTERY";
        OsdText(cap, (w - OsdTextWidth(cap, s)) * 0.5f, iconY + gap, s, Constants.Osd.Red);
    }

    // HH:MM:SS:FF timecode
    private static string OsdFormatTimecode(double seconds, int fps) {
        if (seconds < 0) {
            seconds = 0;
        }
        var whole = (int)seconds;
        // The frame is the fractional second times fps. For example, 3725.5 s at 30 fps gives
        // 01:02:05:15.
        var frame = (int)((seconds - whole) * fps);
        var h = whole / 3600;
        var m = whole / 60 % 60;
        var s = whole % 60;
        return string.Format("{0:00}:{1:00}:{2:00}:{3:00}", h, m, s, frame);
    }

    internal void DrawFeedOsd() {
        CameraOverlayStyle style = VideoCameraConfig.Overlay.Value;
        if (style == CameraOverlayStyle.None) {
            return;
        }

        RenderTexture? tex = _feedTexture;
        if (tex == null) {
            return;
        }

        CreateOsdAtlas();
        if (_osdAtlas == null) {
            return;
        }

        float feedW = tex.width;
        float feedH = tex.height;
        _osdTargetH = feedH;
        // Rounding to a whole scale keeps the pixel glyphs at integer multiples, and the scale is
        // never below 1.
        float s = Mathf.Max(1f, Mathf.Round(feedH / Constants.Osd.ReferenceHeight));

        bool rec = _recordingState.Value;
        double now = Time.unscaledTimeAsDouble;
        // timebase for the pro style's peak-hold fall (frame-rate independent)
        float dt = Mathf.Clamp((float)(now - _osdLastDrawTime), 0f, 0.25f);
        _osdLastDrawTime = now;

        if (style == CameraOverlayStyle.Pro) {
            // drain the peaks whether they were seen or not, and fall the bars between them
            var ch1 = AudioCapture.RecordedPeak01;
            AudioCapture.RecordedPeak01 = 0f;
            var ch2 = MicCapture.RecordedPeak01;
            MicCapture.RecordedPeak01 = 0f;
            float fall = dt * Constants.Osd.MeterFallSpeed;
            _osdCh1 = Mathf.Max(MeterLevel(ch1), _osdCh1 - fall);
            _osdCh2 = Mathf.Max(MeterLevel(ch2), _osdCh2 - fall);
        }

        bool paused = IsPaused();
        // This is even or odd half-seconds.
        bool blinkOn = ((int)(now * 2.0) % 2) == 0; // toggles every half second
        float charge = insertedBattery?.charge ?? 0f;
        int fps = VideoCameraConfig.GetRecordingFps();
        double recSeconds = GetTapeTime();

        // The previous target and matrix are restored in the finally block even if drawing throws.
        RenderTexture? restore = RenderTexture.active;
        RenderTexture.active = tex;
        GL.PushMatrix();
        // Top is 0 and bottom is feedH, so y grows downward in pixels.
        GL.LoadPixelMatrix(0f, feedW, feedH, 0f);

        try {
            switch (style) {
                case CameraOverlayStyle.Minimal:
                    DrawOsdMinimal(feedW, feedH, s, rec, paused, blinkOn, charge);
                    break;
                case CameraOverlayStyle.Classic:
                    DrawOsdClassic(feedW, feedH, s, rec, paused, blinkOn, charge, recSeconds, fps);
                    break;
                case CameraOverlayStyle.Vhs:
                    DrawOsdVhs(feedW, feedH, s, rec, paused, blinkOn, recSeconds, fps);
                    break;
                case CameraOverlayStyle.Pro:
                    DrawOsdPro(feedW, feedH, s, rec, paused, blinkOn, charge, recSeconds, fps);
                    break;
            }

            // the bar pops up on a zoom change, then tucks back away whatever the style
            if (Mathf.Abs(_currentFov - _osdLastFov) > 0.01f) {
                _osdZoomShowUntil = now + 1.5;
                _osdLastFov = _currentFov;
            }

            if (now < _osdZoomShowUntil) {
                float barY = style switch {
                    CameraOverlayStyle.Classic => feedH - 34f * s,
                    CameraOverlayStyle.Vhs => 12f * s,
                    _ => feedH - 30f * s
                };
                OsdZoomBar(feedW, s, barY);
            }

            if ((style == CameraOverlayStyle.Pro) || (style == CameraOverlayStyle.Classic) || (VideoCameraConfig.FocusMode.Value == CameraFocusMode.Manual)) {
                OsdAfReticle(feedW, feedH, s);
            }
            OsdLowBattery(feedW, feedH, s, charge, blinkOn);
        } finally {
            GL.PopMatrix();
            RenderTexture.active = restore;
        }
    }

    // no time stamps, no tape count, just light brackets, a recording light, and the battery
    private void DrawOsdMinimal(float w, float h, float s, bool rec, bool paused, bool blinkOn, float charge) {
        float m = 8f * s; // margin
        OsdCornerBrackets(w, h, m, 12f * s, 1f * s, Constants.Osd.White);
        float x = m + 4f * s;
        float y = m + 4f * s;
        if (rec) {
            if (blinkOn) {
                OsdDot(x, y + 1f * s, 5f * s, Constants.Osd.Red);
            }
            OsdText("REC", x + 8f * s, y, s, Constants.Osd.White);
        } else {
            OsdText(paused ? "PAUSE" : "STBY", x, y, s, paused ? Constants.Osd.Amber : Constants.Osd.Grey);
        }
        OsdNightshot(x, y + 10f * s, s);
        OsdBattery(w - m - 22f * s, y, s * 0.8f, charge, Constants.Osd.White);
    }

    // like this is closest to a classic consumer camera
    private void DrawOsdClassic(float w, float h, float s, bool rec, bool paused, bool blinkOn, float charge, double recSeconds, int fps) {
        float m = 6f * s;
        OsdCornerBrackets(w, h, m, 18f * s, 2f * s, Constants.Osd.White);
        float x = m + 8f * s;
        float y = m + 8f * s;
        if (rec) {
            OsdText("REC", x, y, s, Constants.Osd.White);
            if (blinkOn) {
                OsdDot(x + OsdTextWidth("REC", s) + 4f * s, y + 1f * s, 5f * s, Constants.Osd.Red);
            }
        } else {
            OsdText(paused ? "PAUSE" : "STBY", x, y, s, paused ? Constants.Osd.Amber : Constants.Osd.White);
        }
        OsdNightshot(x, y + 10f * s, s);
        OsdBattery(w - m - 28f * s, y, s, charge, Constants.Osd.White);
        OsdTapeInfo(w - m - 8f * s, y + 12f * s, s, rec || paused, recSeconds, blinkOn);

        float bottom = h - m - 8f * s - 7f * s;
        OsdText("ISO 200", x, bottom, s, Constants.Osd.White);
        string timecode = OsdFormatTimecode(recSeconds, fps);
        OsdText(timecode, (w - OsdTextWidth(timecode, s)) * 0.5f, bottom, s, Constants.Osd.White);
        OsdText("1/50", w - m - 8f * s - OsdTextWidth("1/50", s), bottom, s, Constants.Osd.White);
    }

    // VHS: double-size status top-left, day counter top-right, rec timecode bottom-left, clock and date bottom-right
    private void DrawOsdVhs(float w, float h, float s, bool rec, bool paused, bool blinkOn, double recSeconds, int fps) {
        float a = s * 2f;
        float m = 10f * s;
        if (rec) {
            OsdText("REC", m, m, a, Constants.Osd.Red);
            if (blinkOn) {
                OsdDot(m + OsdTextWidth("REC", a) + 6f * s, m + 2f * s, 8f * s, Constants.Osd.Red);
            }
        } else {
            OsdText(paused ? "PAUSE" : "STBY", m, m, a, Constants.Osd.White);
        }
        OsdNightshot(m, m + 9f * a, s);

        var day = OsdGameDay();
        if (!string.IsNullOrEmpty(day)) {
            OsdText(day, w - m - OsdTextWidth(day, s), m, s, Constants.Osd.White);
        }

        if (rec || paused) {
            var timecode = OsdFormatTimecode(recSeconds, fps);
            OsdText(timecode, m, h - m - 7f * s, s, Constants.Osd.White);
        }

        // shorter timestamp date
        var vhsDate = OsdVhsDate();
        var clock = OsdGameClock();
        var cy = h - m - 7f * a;
        if (!string.IsNullOrEmpty(vhsDate)) {
            OsdText(vhsDate, w - m - OsdTextWidth(vhsDate, a), cy, a, Constants.Osd.White);
            cy -= 9f * a;
        }
        if (!string.IsNullOrEmpty(clock)) {
            OsdText(clock, w - m - OsdTextWidth(clock, a), cy, a, Constants.Osd.White);
        }
    }

    // prosumer camcorder layout: mode, tape speed, battery, focus, audio meters, status and exposure line
    private void DrawOsdPro(float w, float h, float s, bool rec, bool paused, bool blinkOn, float charge, double recSeconds, int fps) {
        float m = 8f * s;
        // program mode in the corner, tape speed from the resolution
        OsdText("P", m, m, s, Constants.Osd.White);
        var res = VideoCameraConfig.RecordingResolution.Value;
        // SP for the High and Medium presets, LP for every other preset.
        string speed = (res == RecordingResolutionPreset.High_860x520) || (res == RecordingResolutionPreset.Medium_640x360) ? "SP" : "LP";
        OsdText(speed, (w - OsdTextWidth(speed, s)) * 0.5f, m, s, Constants.Osd.White);

        // battery minutes remaining
        float hw = 16f * s + 1.5f * s;
        var mins = BatteryMinutesRemaining();
        // A negative value is shown as dashes.
        string minText = mins < 0 ? "----MIN" : $"{mins}MIN";
        float mx = w - m - OsdTextWidth(minText, s);
        OsdText(minText, mx, m, s, Constants.Osd.White);
        OsdBattery(mx - hw - 3f * s, m, s, charge, Constants.Osd.White);

        // left cols
        string? af = VideoCameraConfig.FocusMode.Value switch {
            CameraFocusMode.Auto => "AF-C",
            CameraFocusMode.Manual => "MF",
            _ => null,
        };
        if (af != null) {
            OsdText(af, m, h * 0.3f, s, Constants.Osd.White);
        }
        OsdNightshot(m, h * 0.3f + 10f * s, s);
        OsdText("AWB", w - m - OsdTextWidth("AWB", s), h * 0.3f, s, Constants.Osd.White);

        float metY = h * 0.44f;
        OsdMeter("CH1", _osdCh1, m, metY, s);
        OsdMeter("CH2", _osdCh2, m, metY + (9f * s), s);
        OsdTapeInfo(w - m, metY, s, rec || paused, recSeconds, blinkOn);

        // status line (flash the dot)
        float y = h * 0.62f;
        if (rec) {
            if (blinkOn) {
                OsdDot(m, y + 1f * s, 5f * s, Constants.Osd.Red);
            }
            OsdText($"REC {OsdFormatTimecode(recSeconds, fps)}", m + 8f * s, y, s, Constants.Osd.Red);
        } else if (paused) {
            OsdText($"PAUSE {OsdFormatTimecode(recSeconds, fps)}", m + 8f * s, y, s, Constants.Osd.Amber);
        } else {
            OsdText("STBY", m + 8f * s, y, s, Constants.Osd.Grey);
        }

        // bottom exposure status bar
        string settings = "1/60  F2.2  +0.0  ISO AUTO";
        OsdText(settings, (w - OsdTextWidth(settings, s)) * 0.5f, h - m - 7f * s, s, Constants.Osd.White);
    }

    // in-game clock, day starting at 06:00
    private static string OsdGameClock() {
        TimeOfDay tod = TimeOfDay.Instance;
        // Minutes into the day plus 360. For example, 0.5 of 18 hours is 540 + 360 = 900 minutes,
        // which shows PM 3:00.
        int minutes = (int)(tod.normalizedTimeOfDay * 60f * tod.numberOfHours) + 360;
        int hours = minutes / 60;
        int mins = minutes % 60;
        // Hours from 24 onward count as AM. For example, 1500 minutes is hour 25 and shows AM
        // 1:00.
        string meridiem = hours < 12 || hours >= 24 ? "AM" : "PM";
        int h12 = hours % 12;
        if (h12 == 0) {
            h12 = 12;
        }
        return string.Format("{0} {1}:{2:00}", meridiem, h12, mins);
    }

    private static string OsdGameDay() {
        StartOfRound round = StartOfRound.Instance;
        // The day is shown 1-based, and is empty when there are no stats.
        return round.gameStats == null ? string.Empty : string.Format("DAY {0}", round.gameStats.daysSpent + 1);
    }

    // date counted from 1 Jan 1986 by days spent
    private static string OsdVhsDate() {
        StartOfRound round = StartOfRound.Instance;
        int daysSpent = round.gameStats != null ? round.gameStats.daysSpent : 0;
        var date = new DateTime(1986, 1, 1).AddDays(daysSpent);
        // The invariant culture keeps the month abbreviation the same regardless of system locale.
        var stamp = date.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant() + string.Format(".{0:00} {1}", date.Day, date.Year);
        return stamp;
    }
}
