namespace VhXp
{
    /// <summary>
    /// Screen positions the XP HUD can be anchored to
    /// </summary>
    public enum HudAnchor
    {
        /// <summary>
        /// Implicit values follow declaration order: Top = 0 through RightCenter = 10.
        /// </summary>
        Top,
        Bottom,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        TopCenter,
        BottomCenter,
        Center,
        LeftCenter,
        RightCenter
    }
}
