// Placeholder for the game's post shader (see Presentation.cs): five passes (composite, bloom
// prefilter, down, up, final), each copying its source.
Shader "Hidden/Inferno/Post"
{
    Properties
    {
        _MainTex ("Source", 2D) = "white" {}
        _WorldTex ("World", 2D) = "black" {}
        _LightTex ("Light", 2D) = "white" {}
        _FxTex ("FX", 2D) = "black" {}
        _BloomTex ("Bloom", 2D) = "black" {}
        _Sharpen ("Sharpen", Float) = 0.32
        _Threshold ("Bloom Threshold", Float) = 1
        _Knee ("Bloom Knee", Float) = 0.45
        _BloomIntensity ("Bloom Intensity", Float) = 0.42
        _Exposure ("Exposure", Float) = 1.06
        _Contrast ("Contrast", Float) = 1.1
        _Saturation ("Saturation", Float) = 1.08
        _Vignette ("Vignette", Float) = 0.62
        _Grain ("Grain", Float) = 0.035
        _TiltShift ("Tilt Shift", Float) = 1
        _Time2 ("Time", Float) = 0
        _ShadowTint ("Shadow Tint", Color) = (1,1,1,1)
        _HighlightTint ("Highlight Tint", Color) = (1,1,1,1)
    }
    SubShader
    {
        Cull Off ZWrite Off ZTest Always Lighting Off
        Pass { SetTexture [_MainTex] { combine texture } }
        Pass { SetTexture [_MainTex] { combine texture } }
        Pass { SetTexture [_MainTex] { combine texture } }
        Pass { SetTexture [_MainTex] { combine texture } }
        Pass { SetTexture [_MainTex] { combine texture } }
    }
}
