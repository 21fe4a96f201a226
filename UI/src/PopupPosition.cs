namespace UI
{
    /// <summary>
    /// Where a popup opens, relative to its owner control, the viewport or the cursor.
    /// </summary>
    public enum PopupPosition
    {
        TopCenter,
        TopLeft,
        TopRight,
        BottomCenter,
        BottomLeft,
        Bottom,
        Below,
        LowerRight,
        Left,
        Right,
        Center,
        Cursor,
    }
}
