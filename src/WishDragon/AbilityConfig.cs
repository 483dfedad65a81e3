/*
 * Holds one ability's settings as BepInEx config entries that share one section, plus a cooldown
 * counter kept only in memory.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace WishDragon
{
    // One configurable ability: who it is, what it is called, how long it charges
    // and what its config file lets you change.
    internal class AbilityConfig
    {
        public AbilityId Id;
        public ConfigEntry<string> Name;
        public ConfigEntry<float> ChargeTime;
        public ConfigEntry<float> Cooldown;
        public ConfigEntry<string> ChargeShout;
        public ConfigEntry<string> FireShout;
        public ConfigEntry<Color> Color;
        /// <summary>
        /// Runtime countdown that is not bound to the config file, so it is never saved.
        /// </summary>
        public float CooldownLeft;

        /// <summary>
        /// The arguments are only defaults, used by BepInEx when the file has no value for that
        /// key. The key names are the same for every ability, so each ability needs its own section
        /// to keep them apart.
        /// </summary>
        public static AbilityConfig Bind(ConfigFile cfg, AbilityId id, string section, string name,
            float charge, float cooldown, string chargeShout, string fireShout, Color color)
        {
            // ChargeTime is limited to 0.2–3.5 seconds and Cooldown to 0–600 by their acceptable
            // ranges. The text and color entries have no limit.
            return new AbilityConfig
            {
                Id = id,
                Name = cfg.Bind(section, "Name", name,
                    "Name of the ability. Rename it to anything you like, for example your favorite move."),
                ChargeTime = cfg.Bind(section, "ChargeTime", charge, new ConfigDescription(
                    "Seconds the key must be held.", new AcceptableValueRange<float>(0.2f, 3.5f))),
                Cooldown = cfg.Bind(section, "Cooldown", cooldown, new ConfigDescription(
                    "Seconds before the ability can be used again.", new AcceptableValueRange<float>(0f, 600f))),
                ChargeShout = cfg.Bind(section, "ChargeShout", chargeShout,
                    "What your character says while charging. Write anything you like. " +
                    "Parts separated by '-' are said one by one. Empty = silence."),
                FireShout = cfg.Bind(section, "FireShout", fireShout,
                    "What your character says when the ability is used. Empty = silence."),
                Color = cfg.Bind(section, "Color", color, "Color of the effect.")
            };
        }
    }

}
