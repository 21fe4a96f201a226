namespace UI
{
    /// <summary>
    /// How a button or colour swatch is drawn. Circle, LargeCircle, Rectangle and
    /// RoundedRectangle pick the painted shape; the other styles name the role of the control.
    /// </summary>
    public enum VisualStyle
    {
        None,
        Circle,
        LargeCircle,
        Rectangle,
        RoundedRectangle,
        IconRounded,
        Icon,
        Button,
        TextButton,
        TitleButton,
        BackgroundButton,
        Primary,
        Accent,
        Submit,
        Standard,
        Uniformed,
        Solid,
        Flat,
        Borderless,
        Transparent,
        Highlight,
        ColoredShade,
        ListItem,
    }
}
