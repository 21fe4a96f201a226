namespace UI
{
    /// <summary>
    /// How a button or colour swatch is drawn. Circle, LargeCircle, Rectangle and
    /// RoundedRectangle pick the painted shape; the other styles name the role of the control,
    /// and each role is drawn as one of the four shapes (the controls lay out and paint only
    /// those four): plain and list-like roles as a rectangle, button roles as a rounded
    /// rectangle, a bare icon as a circle.
    /// </summary>
    public enum VisualStyle
    {
        Circle = 1,
        LargeCircle,
        Rectangle,
        RoundedRectangle,
        None = Rectangle,
        IconRounded = RoundedRectangle,
        Icon = Circle,
        Button = RoundedRectangle,
        TextButton = RoundedRectangle,
        TitleButton = RoundedRectangle,
        BackgroundButton = RoundedRectangle,
        Primary = RoundedRectangle,
        Accent = RoundedRectangle,
        Submit = RoundedRectangle,
        Standard = RoundedRectangle,
        Uniformed = RoundedRectangle,
        Solid = RoundedRectangle,
        Flat = Rectangle,
        Borderless = Rectangle,
        Transparent = Rectangle,
        Highlight = Rectangle,
        ColoredShade = RoundedRectangle,
        ListItem = Rectangle,
    }
}
