namespace SnakewaySurfer
{
    // Names of sound effects the game already has, one per event. A "|" tries the
    // next name if the previous isn't in this game version.
    internal static class Sfx
    {
        public const string Tick = "sfx_gui_button";
        public const string Go = "sfx_perfect_dodge";
        public const string Jump = "sfx_jump";
        public const string Land = "sfx_land";
        public const string Slide = "sfx_dodge";
        public const string Lane = "sfx_unarmed_swing";
        /// <summary>
        /// Names are tried left to right, so the order decides which one plays when several exist.
        /// </summary>
        public const string Coin = "sfx_pickup|sfx_pickable_pick|sfx_gui_button";
        public const string Biome = "sfx_levelup";              // a new biome: the land changes
        public const string HitMonster = "sfx_hit";
        public const string HitLog = "sfx_wood_hit";            // a log tap
        public const string Tar = "sfx_land_tar|sfx_tar_bubbles";
        public const string Miss = "sfx_arrow_hit|sfx_wood_hit";
        public const string ClubSwing = "sfx_club_swing";       // the troll's club passing over
        public const string TrollSlam = "sfx_troll_attack_hit"; // the club going down
        public const string TrollStep = "sfx_troll_footstep";   // the troll's footsteps
        public const string Thunder = "sfx_thunder|sfx_distant thunder";
        public const string LightningFx = "fx_Lightning|lightningAOE";

        // The ground you run on in each biome: meadow grass, swamp mud,
        // mountain snow.
        public static string Step(string biome)
        {
            // Biomes are matched exactly, case included. Any other biome, or null, gets the plain
            // run footstep.
            switch (biome)
            {
                case "Swamp": return "sfx_footstep_mud_run";
                case "Mountains":
                case "Deep North": return "sfx_footstep_snow_run";
                default: return "sfx_footstep_run";
            }
        }
    }
}
