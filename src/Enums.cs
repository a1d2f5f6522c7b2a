/*
 * Named states and input actions used across the game: screen modes, campaign stages and bindable
 * player actions.
 */
using UnityEngine;

namespace SeltaVik
{
    public enum GameMode
    {
        Menu, Select, Settings, Play, Pause, Inventory, Dead, StageCard, Complete, Skills, Story
    }

    public enum CampaignState
    {
        NormalCampaign,
        NormalEndgame,
        InfernoCampaign,
        InfernoEndgame,
        LegacyReview
    }

    public enum Act
    {
        /// <summary>
        /// Member order sets each action's underlying integer, so inserting or reordering members
        /// shifts those values.
        /// </summary>
        Attack, ForceAttack, Skill1, Skill2, Skill3, Skill4, Ultimate, Dash, Interact, Inventory, Pause, Potion, LootLabels,
        Confirm, Back, Core, SkillTree, MoveUp, MoveDown, MoveLeft, MoveRight, Map
    }
}
