namespace VelneRo.Core.Display
{
    /// <summary>
    /// Decides whether built-in panels are offered and rotated. They are hidden unless the debug
    /// option turns them on.
    /// </summary>
    public static class InternalDisplayPolicy
    {
        public static bool ShowInternalDisplays { get; set; }

        public static bool ShouldIncludeDisplay(bool isInternal)
            => ShouldIncludeDisplay(isInternal, ShowInternalDisplays);

        public static bool ShouldIncludeDisplay(bool isInternal, bool showInternalDisplays)
            => !isInternal || showInternalDisplays;
    }
}
