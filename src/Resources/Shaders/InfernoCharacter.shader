// Placeholder for the game's character shader (see Art.cs): a tinted sprite with the blend below.
Shader "Inferno/Character"
{
    Properties
    {
        _MainTex ("Sprite Texture", 2D) = "white" {}
        _Color ("Tint", Color) = (1,1,1,1)
        _PaintRelief ("Paint Relief", Float) = 0
        _LumaKey ("Luma Key", Float) = 0
        _LightningWeapon ("Lightning Weapon", Float) = 0
    }
    SubShader
    {
        Tags { "Queue"="Transparent" "RenderType"="Transparent" "IgnoreProjector"="True" }
        Cull Off ZWrite Off Lighting Off
        Blend SrcAlpha OneMinusSrcAlpha
        Pass
        {
            SetTexture [_MainTex] { combine texture * primary }
            SetTexture [_MainTex] { constantColor [_Color] combine previous * constant }
        }
    }
}
