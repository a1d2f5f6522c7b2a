/*
 * Holds a fixed table of per-hero UI themes keyed by hero kind, each with accent, edge and ink
 * colours parsed from hex, two display labels and a backplate resource path built from the kind.
 * For looks a theme up by kind, and ForPortrait by matching a portrait's texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik {
	/// <summary>Colours, labels and backplate resource for each hero.</summary>
	public sealed class HeroUiTheme001 {
		public readonly string Kind,Identity,Resource,Material;
		public readonly Color Accent,Edge,Ink,Paper,Muted;

		HeroUiTheme001(string kind,string identity,string material,string accent,string edge,string ink) {
			Kind=kind;
			Identity=identity;
			Material=material;
			// For example kind "lyra" gives "ui/premium001/lyra_backplate".
			Resource="ui/premium001/"+kind+"_backplate";
			Accent=V.Hex(accent);
			Edge=V.Hex(edge);
			Ink=V.Hex(ink);
			Paper=V.Hex("f1ecdf");
			Muted=V.Hex("b4b6c1");
		}

		/// <summary>
		/// Null or unknown kinds get the seltavik theme, so this never returns null.
		/// </summary>
		public static HeroUiTheme001 For(string kind)=>kind!=null&&Themes.TryGetValue(kind,out HeroUiTheme001 theme)
			?theme
			:Themes["seltavik"];

		/// <summary>
		/// Compares textures rather than sprites, so any sprite cut from the same texture as a
		/// hero's portrait matches; returns null for a null portrait or no match.
		/// </summary>
		internal static HeroUiTheme001 ForPortrait(Sprite portrait) {
			if(portrait==null)
				return null;
			foreach(string kind in Themes.Keys) {
				Sprite sprite=Art.Portrait(kind);
				if(sprite!=null&&sprite.texture==portrait.texture)
					return Themes[kind];
			}
			return null;
		}

		static readonly Dictionary<string,HeroUiTheme001>Themes=new() {
			["seltavik"]=new("seltavik","PHOENIX ARSENAL","OBSIDIAN / EMBER","ff864b","d6a87a","15110f"),
			["angela"]=new("angela","CELESTIAL ARSENAL","COBALT / STARLIGHT","78ccff","ddd6b7","0c1628"),
			["lyra"]=new("lyra","CIRCUIT ARSENAL","VIOLET / PLASMA","d5a0ff","c6b4de","180f25"),
			["paladin"]=new("paladin","SANCTUM ARSENAL","IVORY / SOLAR GOLD","f3d393","e6dcc4","171510"),
			["codebreaker"]=new("codebreaker","DATA ARSENAL","EMERALD / FRACTURE","8ee7af","b4cbbd","0b1914"),
		};
	}
}
