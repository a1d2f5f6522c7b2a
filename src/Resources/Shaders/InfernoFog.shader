// Placeholder for the game's fog shader (see Presentation.cs, Atmosphere): a noise texture tinted
// by the stage's fog colour, blended over what lies behind it.
Shader "Inferno/Fog"
{
    Properties
    {
        _MainTex ("Noise", 2D) = "white" {}
        _Color ("Fog", Color) = (1,1,1,1)
    }
    SubShader
    {
        Tags { "Queue"="Transparent" "RenderType"="Transparent" "IgnoreProjector"="True" }
        Cull Off ZWrite Off Lighting Off
        Blend SrcAlpha OneMinusSrcAlpha
        Pass
        {
            SetTexture [_MainTex] { constantColor [_Color] combine texture * constant }
        }
    }
}
