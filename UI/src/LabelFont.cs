namespace UI
{
    /// <summary>
    /// The text styles a label can be given; Label compares against them to decide which theme
    /// colour it follows.
    /// </summary>
    public enum LabelFont
    {
        Default,
        Regular,
        Small,
        Smallest,
        SmallText,
        SmallBold,
        BoldSmall,
        XSmallBold,
        Medium,
        Large,
        Bold,
        Semibold,
        BigAndBold,
        Title,
        Header,
        Header1,
        Header2,
        Heading1,
        Heading3,
        HeadingMedium,
        Subheader,
        SubHeader,
        Subheader1,
        Subheader2,
        Subheader3,
        SubSubTitle,
        Slider,
        InputSmall,
        ContentOnHUD,
        ContentOnMenu,
        HUD,
        UIText,
        ToolTip,
        LegendFont,
        TableContent,
        PlaceholderLabel,
        SubContentTextAlignedLeft,
        LabelTextAlignedCenter,
    }
}
