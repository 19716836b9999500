namespace lanlara.src.Gui.Util
{
    /// <summary>Text colours of the vanilla dialogs, RGBA 0..1 as CairoFont.WithColor takes them.</summary>
    public static class Palette
    {
        /// <summary>Background facts, such as a head-to-head record.</summary>
        public static readonly double[] Info = { 0.62, 0.78, 0.95, 1 };
        /// <summary>What changes this match, such as its rule changes.</summary>
        public static readonly double[] Live = { 0.55, 0.90, 0.55, 1 };
        /// <summary>What is at stake, such as a wager.</summary>
        public static readonly double[] Title = { 0.98, 0.80, 0.35, 1 };
    }
}
