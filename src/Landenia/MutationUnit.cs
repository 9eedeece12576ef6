namespace Landenia
{
    /// <summary>
    /// One monster being irradiated in a mutation cradle. A class, so the cradle advances units in
    /// place through its list.
    /// </summary>
    public sealed class MutationUnit
    {
        public MutationUnit(double duration, double progress)
        {
            Duration = duration;
            Progress = progress;
        }

        public double Duration { get; }
        public double Progress { get; set; }
        public bool IsReady => Progress >= Duration;
    }
}
